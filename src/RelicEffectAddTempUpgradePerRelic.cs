/*
 * Scales a temporary card upgrade by the number of collected relics that count toward it, and only
 * when the configured source team is Monsters. Initialize copies the upgrade's base bonuses once.
 * ApplyCardStateScaling counts the qualifying relics, divides by the scaling count, and writes
 * each base value times that multiplier into one CardUpgradeState. That state is built lazily,
 * kept on the instance and reused for every card. ApplyCardStateModifiers also attaches the state
 * to the card's temporary modifiers, while OnAnyRelicAdded only rescales it and refreshes card
 * text.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectAddTempUpgradePerRelic : RelicEffectBase, ICardModifierRelicEffect, IRelicEffect, IStatusEffectRelicEffect, IScalingRelicEffect
{
    private Team.Type sourceTeam;
    private CardUpgradeData cardUpgradeData;
    private int scalingCount;
    /// <summary>
    /// Maps each status id to its stack count per scaling step and is filled in Initialize; a
    /// status id repeated in the upgrade data makes Dictionary.Add throw.
    /// </summary>
    private readonly Dictionary<string, int> baseStatusEffectUpgrades = new Dictionary<string, int>();
    private int baseAttackDamage;
    private int baseAdditionalHp;
    private int baseCostReduction;
    private int baseXCostReduction;
    private int baseAdditionalHeal;
    private int baseAdditionalSize;
    private int baseAdditionalEquipmentLimit;
    /// <summary>
    /// Created on the first scaling that passes the filters and reused after that; Scale overwrites
    /// its values on every call instead of adding to them.
    /// </summary>
    private CardUpgradeState cardUpgradeState;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions();
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Temp Upgrade");
        descriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.RelicScalingCount)] = new PropDescription("Scaling Count");
        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        sourceTeam = relicEffectData.GetParamSourceTeam();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
        scalingCount = relicEffectData.GetRelicScalingCount();

        if (cardUpgradeData != null)
        {
            baseAttackDamage = cardUpgradeData.GetBonusDamage();
            baseAdditionalHp = cardUpgradeData.GetBonusHP();
            baseCostReduction = cardUpgradeData.GetCostReduction();
            baseXCostReduction = cardUpgradeData.GetXCostReduction();
            baseAdditionalHeal = cardUpgradeData.GetBonusHeal();
            baseAdditionalSize = cardUpgradeData.GetBonusSize();
            baseAdditionalEquipmentLimit = cardUpgradeData.GetBonusEquipment();

            foreach (StatusEffectStackData statusEffectStack in cardUpgradeData.GetStatusEffectUpgrades())
                baseStatusEffectUpgrades.Add(statusEffectStack.statusId, statusEffectStack.count);
        }
    }

    public void OnAnyRelicAdded(CardState cardState, RelicManager relicManager, SaveManager saveManager,
        CardManager cardManager)
    {
        // Runs with addModifiers false, so the shared state is rescaled and the card text
        // refreshed, but the upgrade is not added to the card again.
        ApplyCardStateScaling(cardState, relicManager, saveManager, cardManager);
    }

    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager,
        CardManager cardManager)
    {
        return ApplyCardStateScaling(cardState, relicManager, saveManager, cardManager, true);
    }

    private bool ApplyCardStateScaling(CardState cardState, RelicManager relicManager, SaveManager saveManager,
        CardManager cardManager, bool addModifiers = false)
    {
        bool retVal = false;

        // Guards the division below: a scaling count of zero would throw and a negative one would
        // give a negative multiplier, so the card is left untouched.
        if (scalingCount <= 0)
        {
            Log.Warning(LogGroups.Gameplay,
                $"Attempting to scale upgrade {_srcRelicData.GetDebugName()} but it has a scaling count of {scalingCount}");
            return retVal;
        }

        if (sourceTeam == Team.Type.Monsters && cardUpgradeData)
        {
            // Every filter must accept the card; the first rejection returns false before any
            // state is created or changed.
            foreach (CardUpgradeMaskData filter in cardUpgradeData.GetFilters())
            {
                if (!filter.FilterCard(cardState, relicManager))
                {
                    return false;
                }
            }

            if (cardUpgradeState == null)
            {
                cardUpgradeState = new CardUpgradeState();
                cardUpgradeState.Setup(cardUpgradeData, false);
            }

            var numCurses = 0;
            foreach (RelicState relicState in saveManager.GetCollectedRelics())
            {
                // Only relics for which IsBossGivenRelic and IsSoulSaviorScalingRelic are both
                // false are counted.
                if (!relicState.IsBossGivenRelic() && !relicState.IsSoulSaviorScalingRelic())
                {
                    numCurses++;
                }
            }

            // Integer division rounds down. With 7 counted relics and a scaling count of 3 the
            // multiplier is 2, so a base bonus damage of 5 becomes 10. With fewer relics than the
            // count the multiplier is 0, every bonus is zero, and the method still returns true.
            var numScaling = numCurses / scalingCount;

            Log.Info(LogGroups.Gameplay,
                $"Scaling card {cardState.GetID()} by {numScaling} for relic {_srcRelicData.GetDebugName()}");
            Scale(numScaling);

            if (addModifiers)
            {
                cardState.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
            }

            // The text and the hand view are refreshed on both paths, whether or not the upgrade
            // was just added.
            cardState.UpdateCardBodyText();
            if (cardManager != null)
            {
                cardManager.RefreshCardInHand(cardState, true, false);
            }

            retVal = true;
        }

        return retVal;
    }

    private void Scale(int numScaling)
    {
        // Does nothing before the shared state exists; otherwise each stored base value, including
        // every status stack count, is multiplied by numScaling and set.
        if (cardUpgradeState == null)
        {
            return;
        }

        cardUpgradeState.SetAttackDamage(baseAttackDamage * numScaling);
        cardUpgradeState.SetAdditionalHP(baseAdditionalHp * numScaling);
        cardUpgradeState.SetCostReduction(baseCostReduction * numScaling);
        cardUpgradeState.SetXCostReduction(baseXCostReduction * numScaling);
        cardUpgradeState.SetAdditionalHeal(baseAdditionalHeal * numScaling);
        cardUpgradeState.SetAdditionalSize(baseAdditionalSize * numScaling);
        cardUpgradeState.SetAdditionalEquipmentLimit(baseAdditionalEquipmentLimit * numScaling);

        foreach (KeyValuePair<string, int> statusEffectStack in baseStatusEffectUpgrades)
        {
            cardUpgradeState.SetStatusCount(statusEffectStack.Key, statusEffectStack.Value * numScaling);
        }
    }

    public bool GetTooltip(out string title, out string body)
    {
        title = string.Empty;
        body = string.Empty;

        return false;
    }

    public StatusEffectStackData[] GetStatusEffects()
    {
        // Prefers the scaled runtime state, falls back to the unscaled upgrade data before any
        // scaling has happened, and returns null when neither exists.
        if (cardUpgradeState != null) return cardUpgradeState.GetStatusEffectUpgrades().ToArray();

        if (cardUpgradeData != null) return cardUpgradeData.GetStatusEffectUpgrades().ToArray();

        return null;
    }
}
