/*
 * Marks a card as neither discardable nor copyable and asks for camera shake to be suppressed.
 * Inspector fields are hidden, and both card text and tooltip come from localization keys.
 */
using LansaLix;

public class CardTraitInfusion : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}

	public override bool GetIsDiscardable()
	{
		return false;
	}

	public override bool GetIsCopyable()
	{
		return false;
	}

	public override bool ShouldSuppressCameraShake()
	{
		return true;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitInfusion_CardText");
	}

	public override string GetCardTooltipText()
	{
		return "CardTraitInfusion_TooltipText".Localize();
	}
}
