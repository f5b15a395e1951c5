/*
 * Heals the tower by a base amount, optionally adjusted by the traits of the parent card, and
 * shows the heal on the pyre heart. Outside preview the heal is capped to the missing tower HP and
 * applied. In preview only the pyre heart's displayed HP changes. The test passes when any target
 * is the pyre heart, with an extra room check in preview mode.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Pyre")]
public class CardEffectHealTrain : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Heal Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Allow Trait Scaling", "Whether Traits that scale Train Heals should be considered") },
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        PlayerManager playerManager = coreGameManagers.GetPlayerManager();

        int healAmount = 0;

        bool inPreview = saveManager.PreviewMode;

        bool allowScaling = cardEffectState.GetParamBool();
        CardState parentCardState = cardEffectState.GetParentCardState();

        if (parentCardState == null)
        {
            // If no parent exists, default to using the card that this effect was
            // played off of.
            parentCardState = cardEffectParams.playedCard;
        }

        // Traits see a running total that starts at zero. The base amount is added afterwards, so
        // it is not passed through the traits.
        if(parentCardState != null && allowScaling)
        {
            CardTraitState.ApplyingHealParameters applyParams;

            foreach(CardTraitState currentTrait in parentCardState.GetTraitStates())
            {
                applyParams.healAmount = healAmount;

                healAmount = currentTrait.OnApplyingTrainHeal(applyParams, coreGameManagers);
            }
        }

        healAmount += cardEffectState.GetParamInt();

        PyreRoomState pyreRoom = coreGameManagers.GetRoomManager().GetPyreRoom();

        CharacterState pyreHeart = pyreRoom != null ? pyreRoom.GetPyreHeart() : null;

        if (!inPreview)
        {
            // Example: max 50, current 48 and a heal of 5 gives 2, which is also the amount shown
            // by the UI popup.
            healAmount = Mathf.Min(saveManager.GetMaxTowerHP() - playerManager.GetTowerHP(), healAmount);
            playerManager.HealTowerHP(healAmount);

            if(pyreHeart != null && pyreRoom != null)
            {   
                pyreHeart.GetCharacterUI().ApplyStateToUI(pyreRoom.GetPyreHeart(), sysManagers.GetPopupNotificationManager(), healAmount, false, true, null);
            }
        }
        else 
        {
            if(pyreHeart != null)
            {
                // The previewed HP is capped at max tower HP and shown only on the pyre heart.
                pyreHeart.PreviewHpOnPyreHeart(Mathf.Min(saveManager.GetTowerHP() + healAmount, saveManager.GetMaxTowerHP()));
            }
        }

        yield break;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // One matching target is enough to pass. An empty target list fails.
        foreach (CharacterState target in cardEffectParams.targets)
        {
            if (TestEffectOnTarget(cardEffectState, cardEffectParams, target, coreGameManagers))
            {
                return true;
            }
        }

        return false;
    }

    public override bool TestEffectOnTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams, CharacterState target, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        if (saveManager.PreviewMode)
        {
            // In preview mode, only show healing on the train when the selected room is the pyre room,
            // since the pyre heart is not visible anywhere else.
            RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
            // A null selected room skips this check and falls through to the pyre heart test.
            if (selectedRoom != null && !selectedRoom.GetIsPyreRoom())
            {
                return false;
            }
        }

        return target.IsPyreHeart();
    }
}
