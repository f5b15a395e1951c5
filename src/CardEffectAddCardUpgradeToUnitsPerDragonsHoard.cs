/*
 * Repeats the base unit upgrade according to the Dragon's Hoard amount, and runs only when there
 * is both a target and a positive hoard.
 */
using System.Collections;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddCardUpgradeToUnitsPerDragonsHoard : CardEffectAddCardUpgradeToUnits
{
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool hasTargetsToBuff = cardEffectParams.targets.Count > 0;
        bool hasDragonsHoardGold = coreGameManagers.GetSaveManager().GetDragonsHoardAmount() > 0;
        return hasTargetsToBuff && hasDragonsHoardGold;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardUpgradeState oneUpgradeState = new CardUpgradeState();
        oneUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), false, cardEffectParams.isFromHiddenTrigger);

        foreach (CharacterState characterState in cardEffectParams.targets)
        {
            SaveManager saveManager = coreGameManagers.GetSaveManager();
            // For each target, the whole base effect runs hoard-amount times, and each run
            // upgrades every collected target. With 2 targets and a hoard of 3, that is 6 base
            // runs.
            for (int i = 0; i < saveManager.GetDragonsHoardAmount(); i++)
            {
                yield return base.ApplyEffect(cardEffectState, cardEffectParams, coreGameManagers, sysManagers);
            }
        }
    }
}
