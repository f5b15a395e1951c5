/*
 * Grants gold scaled by the hoard count read from the save manager. A fixed per-hoard amount from
 * ParamInt is multiplied by that count at apply time. TestEffect and the hint text work on the
 * per-hoard amount alone, while ApplyEffect computes the total, shows a notification and VFX, and
 * changes the player's gold. Setup must run first to fill the stored amount.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections;
using UnityEngine;

[SearchWindowPath("Misc")]
public class CardEffectRewardGoldPerDragonHoard : CardEffectBase
{
    protected int unmodifiedGoldReward;

    public override CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey
    {
        get
        {
            return CommonSelectionBehavior.SelectionError.Unplayable;
        }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Gold Reward per Dragon Hoard", "") }
        };
    }

    private string GetNotificationKey()
    {
        if (unmodifiedGoldReward < 0)
        {
            return "HudNotification_TreasureHeroTriggeredNegative";
        }
        return "HudNotification_TreasureHeroTriggered";
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        // The per-hoard amount. Its sign chooses the notification key.
        unmodifiedGoldReward = cardEffectState.GetParamInt();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        // Without a save manager the effect is unplayable.
        if (saveManager == null) {
            return false;
        }

        var dragonsHoardAmount = saveManager.GetDragonsHoardAmount();
        // Playability depends only on the per-hoard amount being positive.
        return unmodifiedGoldReward > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        // In preview the method returns without changing gold.
        if (saveManager.PreviewMode)
            yield break;

        PlayerManager playerManager = coreGameManagers.GetPlayerManager();
        if (playerManager == null)
        {
            Log.Error(LogGroups.Gameplay, "Failed to apply effect CardEffectRewardGoldPerDragonHoard since player manager is not in params.");
            yield break;
        }

        int dragonsHoardAmount = saveManager.GetDragonsHoardAmount();
        // Example: 3 per hoard with 4 hoards gives 12. With 0 hoards the total is 0 and the
        // notification shows 0.
        int goldRewardAmount = unmodifiedGoldReward * dragonsHoardAmount;

        CharacterState affectedCharacter = cardEffectParams.cardTriggeredCharacter ?? cardEffectParams.selfTarget;
        if (affectedCharacter != null)
        {
            affectedCharacter.ShowNotification(GetNotificationKey().Localize(Mathf.Abs(goldRewardAmount)));
            affectedCharacter.GetCharacterUI().ShowEffectVFX(affectedCharacter, cardEffectState.GetAppliedVFX(), cardEffectParams.appliedVfxId);
        }

        // The second argument is true here, while CardEffectRewardGold passes false.
        yield return playerManager.AdjustGold(goldRewardAmount, true);
    }

    public override string GetHintText(CardEffectState cardEffectState, CharacterState selfTarget) {
        var saveManager = cardEffectState.SaveManager;
        if (saveManager == null) {
            return string.Empty;
        }
        // Shows the adjusted per-hoard amount, not the amount multiplied by the hoard count.
        var adjusted = saveManager.GetAdjustedGoldAmount(unmodifiedGoldReward, true, false);
        return "CardTraitScalingRewardGold_CurrentScaling_CardText".Localize(adjusted);
    }
}
