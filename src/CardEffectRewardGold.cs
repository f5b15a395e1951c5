/*
 * Grants or takes gold when the effect resolves. The starting amount is read once in Setup.
 * GetModifiedGoldAmount adds per-trait bonuses from the parent card, and GetAdjustedGoldAmount
 * then passes positive rewards through the save manager's gold adjustment. TestEffect only checks
 * whether the effect can be played: when the boolean parameter marks the cost as a requirement, it
 * refuses a cost the player cannot pay. ApplyEffect shows a notification and VFX and changes the
 * player's gold. Setup must run first, because every other method reads the two fields it fills.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections;
using UnityEngine;

[SearchWindowPath("Misc")]
public class CardEffectRewardGold : CardEffectBase
{
    /// <summary>
    /// Base amount taken from the effect state in Setup. A negative value takes gold away and
    /// selects the negative notification key.
    /// </summary>
    protected int unmodifiedGoldReward;
    /// <summary>
    /// True only when the base amount is positive, so negative amounts and zero bypass the save
    /// manager's adjustment.
    /// </summary>
    protected bool canAdjustGoldAmount;

    public override bool CanApplyInPreviewMode
    {
        get {

            return true;
        }
    }

    /// <summary>
    /// Reported for any failed test, including one that failed on the tower HP check rather than on
    /// gold.
    /// </summary>
    public override CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey
    {
        get
        {
            return CommonSelectionBehavior.SelectionError.InsufficientGold;
        }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Gold Reward", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Gold Reward", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Gold Reward", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Gold Reward", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Gold Cost is a Requirement", "") }
        };
    }

    private string GetNotificationKey()
    {
        // The key follows the sign of the base amount, not of the final adjusted amount. The
        // number shown is always the absolute value.
        if (unmodifiedGoldReward < 0)
        {
            return "HudNotification_TreasureHeroTriggeredNegative";
        }
        return "HudNotification_TreasureHeroTriggered";
    }

    protected virtual int GetAdjustedGoldAmount(int nonAdjustedGoldReward, SaveManager saveManager)
    {
        // If adjustment is off or no save manager is given, this returns unmodifiedGoldReward
        // rather than the argument it was passed.
        if (canAdjustGoldAmount)
        {
            if (saveManager != null)
            {
                return saveManager.GetAdjustedGoldAmount(nonAdjustedGoldReward, true, false);
            }
        }
        return unmodifiedGoldReward;
    }

    public int GetModifiedGoldAmount(CardEffectState cardEffectState, CardStatistics cardStats)
    {
        // Example: a base of 10 with traits adding 3 and 2 gives 15. With null cardStats or no
        // parent card, the base is returned unchanged.
        int adjustment = 0;

        if (cardStats != null)
        {
            CardState parent = cardEffectState.GetParentCardState();
            if (parent != null)
            {
                foreach (CardTraitState traitState in parent.GetTraitStates()) {
                    adjustment += traitState.GetAdditionalGoldAmount(unmodifiedGoldReward, cardStats);
                }
            }
        }

        return unmodifiedGoldReward + adjustment;
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        unmodifiedGoldReward = cardEffectState.GetUnmodifiedIntInRange();
        // Example: 5 enables adjustment, while -5 and 0 leave it off.
        canAdjustGoldAmount = unmodifiedGoldReward > 0;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool goldCostIsARequirement = cardEffectState.GetParamBool();

        bool success = cardEffectParams != null;
        // A tower at 0 HP or below blocks the effect, whatever the gold amount is.
        success = success && coreGameManagers.GetPlayerManager().GetTowerHP() > 0;

        // Adds the trait bonuses but not the save manager's adjustment, so the affordability check
        // uses the pre-adjustment amount.
        int gold = GetModifiedGoldAmount(cardEffectState, coreGameManagers.GetCardStatistics());
        if (success && gold < 0)
        {
            // With the requirement flag set, an amount of -5 fails when saved gold is 3 and passes
            // when it is 5. Without the flag, any cost passes.
            success = success && (!goldCostIsARequirement || !(coreGameManagers.GetSaveManager().GetGold() < Mathf.Abs(gold)));
        }

        return success;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        CardStatistics cardStats = coreGameManagers.GetCardStatistics();
        // In preview the method returns before any calculation or gold change, even though
        // CanApplyInPreviewMode is true.
        if (saveManager.PreviewMode)
            yield break;
        int adjustedGoldReward = GetModifiedGoldAmount(cardEffectState, cardStats);
        // Trait bonuses come first and the adjustment second. For example, a base of 10 plus 5
        // from traits passes 15 into the adjustment.
        int nonPreviewGoldAmount = GetAdjustedGoldAmount(adjustedGoldReward, coreGameManagers.GetSaveManager());

        PlayerManager playerManager = coreGameManagers.GetPlayerManager();
        if (playerManager == null)
        {
            Log.Error(LogGroups.Gameplay, "Failed to apply effect CardEffectRewardGold since player manager is not in params.");
            yield break;
        }

        // Prefers the character that triggered the card and falls back to the self target. If both
        // are null, gold still changes but no notification or VFX plays.
        CharacterState affectedCharacter = cardEffectParams.cardTriggeredCharacter ?? cardEffectParams.selfTarget;
        if (affectedCharacter != null)
        {
            affectedCharacter.ShowNotification(GetNotificationKey().Localize(Mathf.Abs(nonPreviewGoldAmount)));
            affectedCharacter.GetCharacterUI().ShowEffectVFX(affectedCharacter, cardEffectState.GetAppliedVFX(), cardEffectParams.appliedVfxId);
        }

        // The player's gold changes by the same adjusted amount that the notification above shows.
        // That amount is already adjusted, so it is not passed as a reward to be adjusted again.
        yield return playerManager.AdjustGold(nonPreviewGoldAmount, false);
    }

    public override string GetHintText(CardEffectState cardEffectState, CharacterState selfTarget) {
        // A zero base amount produces no hint text.
        if (unmodifiedGoldReward == 0) {
            return string.Empty;
        }
        // Uses the base amount without trait bonuses, so the hint can differ from what ApplyEffect
        // grants.
        int adjusted = GetAdjustedGoldAmount(unmodifiedGoldReward, cardEffectState.SaveManager);
        return "CardTraitScalingRewardGold_CurrentScaling_CardText".Localize(adjusted);
    }
}
