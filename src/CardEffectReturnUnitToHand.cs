/*
 * Returns target units to the hand as cards through the card manager. Three bool parameters choose
 * whether temporary upgrades are kept, whether overflow goes to the draw pile, and whether
 * equipment comes back too. Units carrying the cardless status do not count as valid targets, and
 * the test passes when at least one valid target remains. Nothing happens in preview mode.
 */
using System.Collections;

[SearchWindowPath("Units")]
public sealed class CardEffectReturnUnitToHand : CardEffectBase, ICardEffectStatuslessTooltip
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Keep Temporary Upgrades", "If enabled, the returned card keeps any temporary upgrades gained while the unit was deployed.")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2),
                new PropDescription("Allow Overflow To Draw Pile", "If enabled, units recalled when the hand is full are placed on top of the draw pile instead.")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool3),
                new PropDescription("Return Equipment", "If enabled, equipment on the unit will be returned to either the Hand or Draw pile.")
            },
        };
    }

    public override CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey => CommonSelectionBehavior.SelectionError.InvalidTarget;

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        int numValidTargets = 0;
        foreach (CharacterState character in cardEffectParams.targets)
        {
            // debuffed units are invalid
            if (!character.HasStatusEffect(StatusEffectConsts.cardless))
            {
                numValidTargets++;
            }
        }

        return numValidTargets > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (coreGameManagers.GetSaveManager().PreviewMode)
        {
            yield break;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();

        bool keepTemporaryUpgrades = cardEffectState.GetParamBool();
        bool allowOverflowToDrawPile = cardEffectState.GetParamBool2();
        bool returnEquipmentToHand = cardEffectState.GetParamBool3();

        // Free hand slots are counted once before the loop and then tracked locally: a max of 10
        // with 9 cards held gives 1 slot.
        int availableSlots = cardManager.GetMaxHandSize() - cardManager.GetNumCardsInHand();

		foreach (CharacterState target in cardEffectParams.targets)
        {
            // When overflow is not allowed and the slots run out, the hand-full message shows once
            // and the remaining targets stay where they are; with 1 slot, the first target returns
            // and the second stops the loop.
            if (!allowOverflowToDrawPile && availableSlots <= 0)
            {
                cardManager.ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
                break;
            }

            // With overflow allowed the count is not decremented and the loop never breaks early,
            // so every target is returned.
            if (!allowOverflowToDrawPile)
            {
                availableSlots--;
            }

            yield return cardManager.ReturnUnitCardToHand(target, keepTemporaryUpgrades, allowOverflowToDrawPile, returnEquipmentToHand);

        }
    }

	public string GetTooltipBaseKey(CardEffectState cardEffectState)
	{
		// The fixed key selects this effect's tooltip text, and the dynamic strength below is
		// always 0.
		return "CardEffectReturnUnitToHand";
	}

	public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
	{
		return 0;
	}
}
