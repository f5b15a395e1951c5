/*
 * Keeps a card frozen. Each time the trait is added and each time the card is drawn, it gives the
 * card a temporary freeze trait unless one is already present. Freeze removes itself when the card
 * is played, so the next draw puts it back. The trait also adds a keyword tooltip explaining
 * freeze.
 */
using LansaLix;

public sealed class CardTraitPermafrost : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override void OnTraitAdded(CardState cardState, ICoreGameManagers coreGameManagers)
	{
		// Only this path asks for the card to be refreshed. The draw path keeps the default of
		// false.
		FreezeCard(cardState, coreGameManagers.GetCardManager(), refreshCard: true);
	}

	public override void OnCardDrawn(CardState thisCard, ICoreGameManagers coreGameManagers)
	{
		FreezeCard(thisCard, coreGameManagers.GetCardManager());
	}

	private void FreezeCard(CardState cardState, CardManager cardManager, bool refreshCard = false)
	{
		// This check prevents a second freeze trait on a card that already has one.
		if (!cardState.HasTrait(typeof(CardTraitFreeze)))
		{
			CardTraitData cardTraitData = new CardTraitData();
			cardTraitData.Setup("CardTraitFreeze");
			cardManager.AddTemporaryTraitToCard(cardState, cardTraitData, refreshCard);
		}
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitPermafrost_CardText");
	}

	public override void CreateAdditionalTooltips(TooltipContainer tooltipContainer)
	{
		TooltipUI tooltipUI = tooltipContainer.InstantiateTooltip("CardEffectFreezeCard", TooltipDesigner.TooltipDesignType.Keyword);
		string title = LocalizeTraitKey("CardEffectFreezeCard_TooltipTitle");
		string text = "CardEffectFreezeCard_TooltipText".Localize();
		// The null-conditional skips setting text when no tooltip was created.
		tooltipUI?.Set(title, text);
	}
}
