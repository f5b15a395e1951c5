/*
 * Heals the tower by a base amount multiplied by the energy cost of the played card, and shows the
 * result on the pyre heart. When trait scaling is enabled, the total starts at zero and each trait
 * of the parent card adjusts it. The base amount is then added, and the sum is multiplied by the
 * cost. In preview mode the tower HP is left unchanged, and only the pyre heart's previewed HP is
 * updated.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Pyre")]
public class CardEffectHealPyrePerEmberCost : CardEffectBase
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
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        int healAmount = 0;

        bool inPreview = saveManager.PreviewMode;

        CardState parentCardState = cardEffectState.GetParentCardState();

        // Defaults to 1 when no card was played, so the heal is just the base amount plus any
        // trait bonus.
        int energyCost = 1;
        if(cardEffectParams.playedCard != null)
        {
            // Cards that consume the remaining energy use what was actually spent on their last
            // play. Other cards use their current cost.
            if(cardEffectParams.playedCard.IsConsumeRemainingEnergyCostType())
            {
                energyCost = cardEffectParams.playedCard.GetLastPlayedCost();
            }
            else
            {
                energyCost = cardEffectParams.playedCard.GetCost(cardStatistics, monsterManager, relicManager);
            }
        }

        bool allowScaling = cardEffectState.GetParamBool();

        if(parentCardState != null && allowScaling)
        {
            // Each trait receives the running total and returns the new total, starting from zero.
            CardTraitState.ApplyingHealParameters applyParams;

            foreach(CardTraitState currentTrait in parentCardState.GetTraitStates())
            {
                applyParams.healAmount = healAmount;

                healAmount = currentTrait.OnApplyingTrainHeal(applyParams, coreGameManagers);
            }
        }

        healAmount += cardEffectState.GetParamInt();

        // Example: two traits that each add 1, a base of 3 and a cost of 2 give (0 + 1 + 1 + 3) ×
        // 2 = 10.
        healAmount *= energyCost;

        PyreRoomState pyreRoom = coreGameManagers.GetRoomManager().GetPyreRoom();

        CharacterState pyreHeart = pyreRoom != null ? pyreRoom.GetPyreHeart() : null;

        if (!inPreview)
        {
            // Clamped to the missing tower HP, so the popup shows the HP actually restored. For
            // example, max 50, current 45 and a heal of 10 becomes 5.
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
                // The preview shows the capped result without changing tower HP.
                pyreHeart.PreviewHpOnPyreHeart(Mathf.Min(saveManager.GetTowerHP() + healAmount, saveManager.GetMaxTowerHP()));
            }
        }

        yield break;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Always passes, so the effect can be played with no target at all.
        return true;
    }

    public override bool TestEffectOnTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams, CharacterState target, ICoreGameManagers coreGameManagers)
    {
        return true;
    }
}
