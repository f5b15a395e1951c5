/*
 * Heals the player's tower whenever a death is dealt by the pyre heart, and it can also run in
 * preview mode. OnCharacterAdded subscribes OnEnemyDeath to the death signal of each added
 * Heroes-team character. When such a character dies and the attacker is the pyre heart, the effect
 * plays a VFX, dispatches the heal signal, shows a popup and notifies the relic. In preview mode
 * it only previews the capped HP instead. The turn-phase interface members never fire.
 */
using System.Collections;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectHealTrainOnPyreKill : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect
{
    private int healAmount;

    public override bool CanApplyInPreviewMode => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("HP Change"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx)] = new PropDescription("Applied VFX")
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        healAmount = relicEffectData.GetParamInt();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Always false, so this effect does nothing through turn-phase timing; its work happens in
        // the death callback.
        return false;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (character.GetTeamType() == Team.Type.Heroes)
        {
            // Only characters on the Heroes team get the callback; other teams are never
            // subscribed.
            character.AddDeathSignal(OnEnemyDeath);
        }
        yield break;
    }

    public override string GetActivatedDescription()
    {
        return string.Empty;
    }

    private IEnumerator OnEnemyDeath(CharacterDeathParams deathParams)
    {
        if (deathParams == null)
        {
            // Only logs a warning, then the coroutine ends without healing.
            Log.Warning(LogGroups.Gameplay, "RelicEffectHealTrainOnPyreKill.OnEnemyDeath CharacterDeathParams should not be NULL");
        }
        else
        {
            CharacterState attackingCharacter = deathParams.attackingCharacter;
            RelicManager relicManager = deathParams.coreGameManagers.GetRelicManager();
            SaveManager saveManager = deathParams.coreGameManagers.GetSaveManager();
            // Deaths caused by anything other than the pyre heart, including deaths with no
            // attacker, are ignored.
            if (attackingCharacter != null && attackingCharacter.IsPyreHeart())
            {
                if (!saveManager.PreviewMode)
                {
                    attackingCharacter.GetCharacterUI().ShowEffectVFX(attackingCharacter, _srcRelicEffectData.GetAppliedVfx(), 0);
                    // The heal goes out through the player heal signal rather than a direct HP
                    // change on the character.
                    PlayerManager.healPlayerSignal.Dispatch(healAmount);
                    attackingCharacter.GetCharacterUI().ApplyStateToUI(attackingCharacter, deathParams.popupNotificationManager, healAmount, doingDamage: false, showNumber: true, _srcRelicState);
                    NotifyRelicTriggered(relicManager, attackingCharacter);
                }
                else
                {
                    // The preview is capped at the maximum tower HP, for example HP 30, heal 5 and
                    // max 32 preview as 32.
                    attackingCharacter.PreviewHpOnPyreHeart(Mathf.Min(attackingCharacter.GetHP() + healAmount, saveManager.GetMaxTowerHP()));
                }
            }
        }
        yield break;
    }
}
