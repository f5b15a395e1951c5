using System.Collections;
using UnityEngine;

/// <summary>
/// Deals the effect's damage amount to every target, one hit after another. The damage is the int
/// param, or a roll in the int range, as upgraded by the card's damage modifiers.
/// </summary>
[SearchWindowPath("Damage")]
public class CardEffectDamage : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Damage Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Damage Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Damage Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Damage Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier") },
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return cardEffectParams.targets.Count > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CombatManager combat = coreGameManagers.GetCombatManager();

        // Rolled once, so every target takes the same amount.
        int damageAmount = GetDamageAmount(cardEffectState, cardEffectParams.selfTarget);

        // Hitting a whole room plays each hit sound once.
        int soundGateId = SoundManager.INVALID_SOUND_GATE;
        if (cardEffectState.GetTargetMode() == TargetMode.AllEnemiesInRoom)
        {
            soundGateId = combat.IgnoreDuplicateSounds();
        }

        foreach (CharacterState target in cardEffectParams.targets)
        {
            yield return combat.ApplyDamageToTarget(damageAmount, target, new CombatManager.ApplyDamageToTargetParameters
            {
                playedCard = cardEffectParams.playedCard,
                finalEffectInSequence = cardEffectParams.finalEffectInSequence,
                relicState = cardEffectParams.sourceRelic,
                selfTarget = cardEffectParams.selfTarget,
                appliedVfx = cardEffectState.GetAppliedVFX(),
                appliedVfxId = cardEffectParams.appliedVfxId,
            });
        }

        combat.ReleaseIgnoreDuplicateCuesHandle(soundGateId);
    }

    /// <summary>
    /// The damage of one hit before the target's defences. The self target's bonus traits are
    /// applied when the hit lands, not here. A range is rolled on the battle stream.
    /// </summary>
    protected int GetDamageAmount(CardEffectState cardEffectState, CharacterState selfTarget)
    {
        return cardEffectState.GetIntInRange();
    }

    /// <summary>
    /// Whether the effect's hit would kill the target, for choosing the targets of the effects
    /// that follow. A range counts at its lowest, so no random number is drawn.
    /// </summary>
    public bool WillEffectKillTarget(CharacterState target, CardState cardState, CardEffectState cardEffectState, out int damage)
    {
        int damageAmount = cardEffectState.GetUseIntRange()
            ? Mathf.FloorToInt(cardEffectState.GetSourceCardEffectData().GetParamMultiplier() * cardEffectState.GetParamMinInt())
            : cardEffectState.GetParamInt();
        damage = target.GetDamageToTarget(damageAmount, null, cardState, out _);
        return target.IsAlive && damage >= target.GetHP();
    }
}
