using System.Collections;
using LansaLix;

/// <summary>
/// Plays a hero card when it is consumed without being played.
/// </summary>
public sealed class CardTraitSalvage : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public IEnumerator OnCardConsumedWithoutPlaying(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
	{
		CardState discardCard = discardCardParams.discardCard;
		// Only monster cards are played; others are consumed silently.
		if (discardCard.GetCardType() != CardType.Monster)
		{
			yield break;
		}
		CardManager cardManager = coreGameManagers.GetCardManager();
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		// Played free of cost, not discarded again and not as a direct play; the -1 and null
		// parameters keep the default values.
		cardManager.PlayAnyCard(discardCard, out var _, null, null, ignoreCost: true, discardCard: false, fromDirectPlay: false, null, null, -1);
		// Effects must resolve before exhausted-card triggers run.
		yield return combatManager.ManuallyProcessEffectsQueue();
		yield return cardManager.RunCardExhaustedCharacterTriggers();
	}

	public override string GetCardTooltipText()
	{
		int paramInt = GetParamInt();
		return string.Format("CardTraitSalvage_TooltipText".Localize(), paramInt);
	}

	public override string GetCardTooltipId()
	{
		return "CardTraitSalvage";
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitSalvage_CardText");
	}
}
