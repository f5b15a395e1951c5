/*
 * Applies a card upgrade to each target once for every full step of gold spent, e.g. 250 gold at
 * 100 per upgrade gives two upgrades per target. Setup caches the gold step and the upgrade from
 * the effect parameters and asserts both; TestEffect and ApplyEffect repeat the assertion.
 */
using System.Collections;
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddCardUpgradeToUnitPerGoldSpent : CardEffectBase
{
    private int _goldPerUpgrade;
    private CardUpgradeData _upgradeToAdd;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Gold Per Upgrade", "Must be greater than zero") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Upgrade To Add") }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        _goldPerUpgrade = cardEffectState.GetParamInt();
        _upgradeToAdd = cardEffectState.GetParamCardUpgradeData();

        AssertInitialized();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        AssertInitialized();

        // Requires at least one target before deferring to the base test.
        if (cardEffectParams.targets.Count < 1)
            return false;
        
        return base.TestEffect(cardEffectState, cardEffectParams, coreGameManagers);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        AssertInitialized();

        // A step below one applies nothing, which also keeps the division below from dividing by
        // zero.
        if (_goldPerUpgrade >= 1)
        {
            if (_upgradeToAdd == null)
                yield break;

            var relicPersistentState = coreGameManagers.GetSaveManager().GetRelicPersistentState();
            // The spent total comes from the relic persistent state held by the save manager.
            int goldSpent = relicPersistentState.GetGoldSpent();

            // Integer division drops the remainder, so 99 spent at 100 per upgrade gives zero
            // upgrades.
            int upgradeCountToApply = (goldSpent / _goldPerUpgrade);

            foreach (var target in cardEffectParams.targets)
            {
                for (int i = 0; i < upgradeCountToApply; i++)
                {
                    // Each application gets a fresh upgrade state, and each one is awaited before
                    // the next.
                    var cardUpgradeState = new CardUpgradeState();
					cardUpgradeState.Setup(_upgradeToAdd);
                    yield return target.ApplyCardUpgrade(cardUpgradeState);
                }
            }
        }
    }

    /// <summary>
    /// Reports problems only through Log.Assert; ApplyEffect still keeps its own guards.
    /// </summary>
    private void AssertInitialized()
    {
        Log.Assert(_goldPerUpgrade > 0, LogGroups.Gameplay, "_goldPerUpgrade must be greater than zero");
        Log.Assert(_upgradeToAdd != null, LogGroups.Gameplay, "_upgradeToAdd must not be null");
    }
}
