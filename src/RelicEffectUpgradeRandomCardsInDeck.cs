/*
 * Upgrades a configured number of randomly picked cards in the saved deck, at most once per effect
 * instance, triggered either at run start through ApplyEffect or when a soul is attached; both
 * routes end in OnSoulEquippedImpl. Initialize must run first to read the count, upgrade pool and
 * optional mask, and CheckInitialized guards this. Eligible cards go into a temporary list and
 * each upgrade pops one card from it, so no card is upgraded twice while the same upgrade can be
 * drawn repeatedly.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class
    RelicEffectCardUpgradeRandomCardsInDeck : RelicEffectBase, ITurnPhaseStartOfRunRelicEffect, IAttachSoulRelicEffect
{
    /// <summary>
    /// Nullable so CheckInitialized can tell a missing parameter from an explicit zero; while null,
    /// the comparisons with it below are false.
    /// </summary>
    private int? _countOfUpgradesToApply;

    private CardUpgradePool _cardUpgradePool;

    private CardUpgradeMaskData _cardUpgradeMask;

    /// <summary>
    /// Stops a second run when both the run-start phase and a soul attach reach OnSoulEquippedImpl
    /// on the same instance.
    /// </summary>
    private bool _hasAppliedUpgrades = false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] =
                    new PropDescription("Count of Upgrades to Apply"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradePool)] =
                    new PropDescription("Upgrade Pool"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeMaskData)] = new
                    PropDescription("Upgrade Mask (optional) - see tooltip",
                        "Note: Mask on the individual upgrades from the upgrade pool are ignored. Make sure this mask completely covers your needs."),
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _countOfUpgradesToApply = relicEffectData.GetParamInt();
        _cardUpgradePool = relicEffectData.GetParamCardUpgradePool();
        _cardUpgradeMask = relicEffectData.GetParamCardUpgradeMaskData();
    }

    public void ApplyEffect(RelicEffectParams relicEffectParams)
    {
        OnSoulEquippedImpl(relicEffectParams.relicManager, relicEffectParams.saveManager);
    }

    public void OnSoulAttached(SoulState soulState, bool playerInitiated, RelicManager relicManager,
                               SaveManager saveManager)
    {
        OnSoulEquippedImpl(relicManager, saveManager);
    }

    private void OnSoulEquippedImpl(RelicManager relicManager, SaveManager saveManager)
    {
        // Returning here leaves _hasAppliedUpgrades false, so a later call can still try again.
        if (!CheckInitialized())
        {
            return;
        }

        if (_hasAppliedUpgrades)
        {
            return;
        }

        // Set before any upgrading, so a repeat call returns early even if this one upgraded
        // nothing.
        _hasAppliedUpgrades = true;

        using var _ = GenericPools.GetList<CardState>(out var cards);
        List<CardState> cardsOfDeck = saveManager.GetDeckState();
        cards.EnsureCapacity(cardsOfDeck.Count);

        foreach (var card in cardsOfDeck)
        {
            // Champion cards are always excluded; with no mask every other card qualifies,
            // otherwise the mask's FilterCard decides.
            if (!card.IsChampionCard() && (_cardUpgradeMask == null || _cardUpgradeMask.FilterCard(card, relicManager)))
            {
                cards.Add(card);
            }
        }

        int successfulUpgrades = 0;
        if (_countOfUpgradesToApply > 0 && cards.Count > 0)
        {
            using (GenericPools.GetList<CardUpgradeData>(out var upgradeChoices))
            {
                _cardUpgradePool.GetAllChoices(upgradeChoices);
                // Each pass pops one card, so the loop ends at the requested count or when
                // candidates run out. For example, a count of 3 with 2 eligible cards gives 2
                // upgrades and then the log below.
                while (successfulUpgrades < _countOfUpgradesToApply && cards.Count > 0)
                {
                    // Drawn without removal, so one upgrade can go to several cards; both draws
                    // use the Rewards random stream.
                    var randomChoice = upgradeChoices.RandomElement(RngId.Rewards);
                    cards.TryPopRandomElement(RngId.Rewards, out var randomCardState);

                    var upgrade = new CardUpgradeState();
                    upgrade.Setup(randomChoice, false, false);
                    randomCardState.ApplyPermanentUpgrade(upgrade, saveManager);
                    successfulUpgrades++;
                }
            }
        }

        // True only when fewer eligible cards than the requested count existed, including none at
        // all.
        if (successfulUpgrades < _countOfUpgradesToApply)
        {
            Log.Info(LogGroups.Gameplay,
                $"Too few cards matched the criteria, so only applied {successfulUpgrades} upgrades. Wanted to apply {_countOfUpgradesToApply}");
        }
    }

    public void OnSoulDetached(SoulState soulState, SaveManager saveManager) { }

    private bool CheckInitialized()
    {
        var ret = true;
        // The non-short-circuiting &= evaluates both checks, so each missing parameter is logged
        // even when the first already failed.
        ret &= Assert(_countOfUpgradesToApply.HasValue, LogGroups.Gameplay, "_countOfUpgradesToApply not initialized");
        ret &= Assert(_cardUpgradePool.OrNull() != null, LogGroups.Gameplay, "_cardUpgradePool not initialized");

        return ret;
    }

    private bool Assert(bool exprTrue, LogGroups group, string message = "", LogOptions options = LogOptions.None,
                        [System.Runtime.CompilerServices.CallerMemberName]
                        string methodName = "???",
                        [System.Runtime.CompilerServices.CallerFilePath]
                        string sourceFile = "???",
                        [System.Runtime.CompilerServices.CallerLineNumber]
                        int lineNumber = 0)
    {
        // The caller attributes capture CheckInitialized's member, file and line, so the log
        // points at that call site rather than at this helper.
        Log.Assert(exprTrue, group, message, options, methodName, sourceFile, lineNumber);
        return exprTrue;
    }
}
