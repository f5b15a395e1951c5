/*
 * Strips every applied level of one card upgrade from each target unit, then removes matching
 * temporary upgrades from the card that spawned the unit. The upgrade state is rebuilt for each
 * target from the upgrade parameter, and its third setup argument is the inverse of the bool
 * parameter. The spawner card step is skipped in preview mode.
 */
using System.Collections;

[SearchWindowPath("Card Upgrade")]
public class CardEffectRemoveTempUpgradeFromUnit : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData),
                new PropDescription("Card Upgrade", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Should apply dualism when removing", "")
            },
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        foreach (CharacterState targetUnit in cardEffectParams.targets)
        {
            CardUpgradeState upgradeState = new CardUpgradeState();
            upgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), false, !cardEffectState.GetParamBool());
            // Removal runs once per applied level, so an upgrade applied three times is removed
            // three times, and each removal finishes before the next starts.
            int levels = targetUnit.GetAppliedUpgradeCount(upgradeState);
            for (int i = 0; i < levels; i++)
            {
                yield return targetUnit.RemoveCardUpgrade(upgradeState, upgradeState.GetCardUpgradeDataId(), true);
            }

            CardState spawnerCard = targetUnit.GetSpawnerCard();
            if (spawnerCard != null && !saveManager.PreviewMode)
            {
                CardStateModifiers spawnerCardMods = spawnerCard.GetTemporaryCardStateModifiers();
                bool cardUpgradesRemoved = false;
                // Loops until no copy remains, because the modifiers can hold the same upgrade
                // more than once; the body text is refreshed only if something was removed.
                while (spawnerCardMods.HasUpgrade(upgradeState))
                {
                    spawnerCardMods.RemoveUpgrade(upgradeState);
                    cardUpgradesRemoved = true;
                }

                if (cardUpgradesRemoved)
                {
                    spawnerCard.UpdateCardBodyText();
                }
            }
        }
    }
}
