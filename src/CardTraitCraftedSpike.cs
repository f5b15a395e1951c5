/*
 * Marks a card as discardable and copyable, asks for camera shake to be suppressed, and hides its
 * inspector fields. Card text and tooltip come from fixed localization keys.
 */
using LansaLix;

public class CardTraitCraftedSpike : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override bool GetIsDiscardable()
	{
		return true;
	}

	public override bool GetIsCopyable()
	{
		return true;
	}

	public override bool ShouldSuppressCameraShake()
	{
		return true;
	}

	public override string GetCardText()
	{
		// Card text goes through the trait's own key lookup. The tooltip localizes its key
		// directly.
		return LocalizeTraitKey("CardTraitCraftedSpike_CardText");
	}

	public override string GetCardTooltipText()
	{
		return "CardTraitCraftedSpike_TooltipText".Localize();
	}
}
