/*
 * Makes a card non-discardable. Its inspector fields are hidden, and its card text and tooltip are
 * localized.
 */
using LansaLix;

public class CardTraitPersistent : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override bool GetIsDiscardable()
	{
		// Returning false here is this trait's only gameplay effect.
		return false;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitPersistent_CardText");
	}

	public override string GetCardTooltipText()
	{
		return "CardTraitPersistent_TooltipText".Localize();
	}
}
