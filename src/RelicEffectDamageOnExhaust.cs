/*
 * Deals a fixed amount of damage when a card is played that will exhaust on that play.
 * TestEffectOnCardPlayed looks through the card's traits for an exhaust trait that reports it will
 * exhaust. It then fills the shared targets list and reports whether anything was found.
 * ApplyEffectOnCardPlayed walks that same list and does not collect targets itself, so the test
 * must run first for the same play. Otherwise the apply step damages stale or empty targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectDamageOnExhaust : RelicEffectBase, ICardPlayedRelicEffect, IRelicEffect
{
    /// <summary>
    /// Written by TestEffectOnCardPlayed and read by ApplyEffectOnCardPlayed; the instance is
    /// reused across plays, so it is cleared before each collection.
    /// </summary>
    private List<CharacterState> targets = new List<CharacterState>();

    private int _damageAmount;
    private Team.Type targetTeam;
    private TargetMode targetMode;

    public override bool CanApplyInPreviewMode => !targetMode.GetIsRandomTargeting(); // Dont show targeting on random preview
    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Damage") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Target Team") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTargetMode), new PropDescription("Target Mode") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx), new PropDescription("Applied VFX") },
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        
        _damageAmount = relicEffectData.GetParamInt();
        // A source team of None falls back to Monsters and Heroes together, so an unset team param
        // lets targeting reach both sides.
        targetTeam = relicEffectData.GetParamSourceTeam() == Team.Type.None ? Team.Type.Monsters | Team.Type.Heroes : relicEffectData.GetParamSourceTeam();
        targetMode = relicEffectData.GetTargetMode();
    }

    public override string GetActivatedDescription()
    {
        string key = _srcRelicData.GetRelicActivatedKey();
        if (key.HasTranslation() == false)
        {
            return string.Empty;
        }

        // Only the displayed number is made positive, e.g. a param of -5 shows as 5; _damageAmount
        // keeps its sign for the actual hit.
        return string.Format(key.Localize(), Mathf.Abs(_damageAmount));
    }

    #region TestActivatedInTurnState
    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (relicEffectParams == null || relicEffectParams.cardState == null)
        {
            return false;
        }
        // The first exhaust trait that reports it will exhaust decides the result; traits after it
        // are not examined.
        foreach (CardTraitState cardTraitState in relicEffectParams.cardState.GetTraitStates())
        {
            if (cardTraitState is CardTraitExhaustState cardTraitExhaustState &&
                cardTraitExhaustState.WillExhaustOnNextPlay(relicEffectParams.cardState, relicEffectParams.relicManager))
            {
                // Dead characters are skipped, and any health level qualifies through the Both
                // filter.
                var targetsData = new TargetHelper.CollectTargetsData
                {
                    targetMode = this.targetMode,
                    targetModeHealthFilter = CardEffectData.HealthFilter.Both,
                    targetTeamType = this.targetTeam,
                    roomIndex = relicEffectParams.roomIndex,
                    ignoreDead = true,
                    inCombat = false,
                    isTesting = false,
                };
                targets.Clear();
                TargetHelper.CollectTargets(targetsData, coreGameManagers, ref targets);
                // A card that exhausts but finds no valid target still yields false.
                return targets.Count > 0;
            }
        }

        return false;
    }
    #endregion

    #region ApplyEffect
    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        foreach (CharacterState target in targets)
        {
            // Each target gets its own trigger notification, and each hit is awaited before the
            // next target is handled.
            NotifyRelicTriggered(coreGameManagers.GetRelicManager(), target);
            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(_damageAmount, target, new CombatManager.ApplyDamageToTargetParameters
            {
                relicState = this._srcRelicState,
                appliedVfx = _srcRelicEffectData.GetAppliedVfx()
            });
        }
    }
    #endregion
}
