/*
 * Heals characters in the selected room at a turn-phase timing for a limited number of turns per
 * battle. ApplyEffectStartOfBattle resets the turn counter. Each timing application increments the
 * counter, while TestEffectTurnPhaseTiming allows firing only while the counter is below the
 * configured maximum. Targets come from a shared CollectTargetsData template: Tower mode, skipping
 * the dead and the pyre, with the team and subtype filled in by Initialize. Each target either
 * heals to full or receives a fixed amount.
 */
using System.Collections;
using I2.Loc;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectHealStartOfTurn : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect, IRelicEffect, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect
{
    public enum HealingBehavior
    {
        HealToFull,
        ApplyHealingAmount
    }

    /// <summary>
    /// Turns already used this battle; it is compared against healingTurnCountMax.
    /// </summary>
    private int healingTurnCount;

    /// <summary>
    /// A value of 0 disables the effect entirely, because both tests return false for it.
    /// </summary>
    private int healingTurnCountMax;

    private HealingBehavior healBehavior;

    private int healingAmount;

    /// <summary>
    /// A template reused on every call; only roomIndex changes per application.
    /// </summary>
    private TargetHelper.CollectTargetsData targetsData = new TargetHelper.CollectTargetsData
    {
        targetMode = TargetMode.Tower,
        ignoreDead = true,
        ignorePyre = true
    };

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Max Turns To Heal"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Healing Behavior", "How Much Heal Applied", typeof(HealingBehavior)),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat)] = new PropDescription("Healing Amount", "Only used if Behavior = ApplyHealingAmount"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Target Subtype")
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        healingTurnCountMax = relicEffectData.GetParamInt();
        // The int is cast straight to the enum. Any value other than 0 or 1 leaves the heal at 0
        // below, so nobody is healed.
        healBehavior = (HealingBehavior)relicEffectData.GetParamInt2();
        // The float parameter is floored, so for example 3.7 heals 3.
        healingAmount = Mathf.FloorToInt(relicEffectData.GetParamFloat());
        targetsData.targetTeamType = relicEffectData.GetParamSourceTeam();
        targetsData.targetSubtype = relicEffectData.GetParamCharacterSubtype();
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The reset only runs when the effect is enabled; with a maximum of 0 the counter is never
        // touched.
        return healingTurnCountMax != 0;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        healingTurnCount = 0;
        yield break;
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (healingTurnCountMax != 0)
        {
            // With a maximum of 3, the counter values 0, 1 and 2 pass, so the effect fires on
            // three turns.
            return healingTurnCount < healingTurnCountMax;
        }
        return false;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        // Counted before any targets are gathered, so a turn uses up a charge even when nobody
        // needs healing.
        healingTurnCount++;
        // The pooled list is returned when the using block ends, including when the coroutine
        // stops partway.
        using (GenericPools.GetList<CharacterState>(out var result))
        {
            targetsData.roomIndex = roomManager.GetSelectedRoom();
            TargetHelper.CollectTargets(targetsData, coreGameManagers, ref result);
            foreach (CharacterState item in result)
            {
                int num = 0;
                switch (healBehavior)
                {
                    case HealingBehavior.HealToFull:
                        // Heals exactly the missing HP, for example max 20 and HP 14 gives 6. A
                        // character already at full gets 0 and is skipped.
                        num = item.GetMaxHP() - item.GetHP();
                        break;
                    case HealingBehavior.ApplyHealingAmount:
                        num = healingAmount;
                        break;
                }
                // Non-positive amounts neither notify nor heal, so the relic only shows as
                // triggered for characters actually healed.
                if (num > 0)
                {
                    NotifyRelicTriggered(relicEffectParams.relicManager, item);
                    yield return item.ApplyHeal(num, triggerOnHeal: true, null, _srcRelicState);
                }
            }
        }
    }
}
