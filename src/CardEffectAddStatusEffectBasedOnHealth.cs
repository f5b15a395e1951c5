/*
 * Splits targets at a health threshold: the first configured status goes to targets on one side of
 * a percent of max HP, and the second to the rest. ShouldApplyStatus1 does the threshold test, and
 * ShouldApplyStatus2 is its negation, gated on a second entry existing. So each target gets at
 * most one of the two statuses per call. TestEffectOnTarget passes a target when either status
 * would apply. ApplyEffect adds the statuses with the relic, played card and hero flag taken from
 * the effect.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class CardEffectAddStatusEffectBasedOnHealth : CardEffectBase
{
    // ..................................................................................................................

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription(name: "Health Percent (0-100)"),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)] = new PropDescription(name: "Statuses"),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription(name: "Apply on Health Above Percent (Default is Below)"),
        };
    }
	// ..................................................................................................................

	public override bool TestEffectOnTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams, CharacterState target, ICoreGameManagers coreGameManagers)
	{
		// With only one status configured, a target on the other side of the threshold fails the
		// test.
		return ShouldApplyStatus1(cardEffectState, target) || ShouldApplyStatus2(cardEffectState, target);
	}
    // ..................................................................................................................

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // The data's list is read directly, with no random pick or multipliers as in
        // CardEffectAddStatusEffect.
        StatusEffectStackData[] statusEffectStackData = cardEffectState.GetSourceCardEffectData().GetParamStatusEffects();

        // One params object is shared by every target and by both adds.
        CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams();
        addStatusEffectParams.sourceRelicState = cardEffectParams.sourceRelic;
        addStatusEffectParams.sourceCardState = cardEffectParams.playedCard;
        // sourceIsHero is true only when the effect's source team is Heroes.
        addStatusEffectParams.sourceIsHero = cardEffectState.GetSourceTeamType() == Team.Type.Heroes;

        foreach (CharacterState target in cardEffectParams.targets)
        {
            if (ShouldApplyStatus1(cardEffectState, target))
            {
                target.AddStatusEffect(statusEffectStackData[0].statusId, statusEffectStackData[0].count, addStatusEffectParams, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger, true, false, false);
            }

            if (ShouldApplyStatus2(cardEffectState, target))
            {
                target.AddStatusEffect(statusEffectStackData[1].statusId, statusEffectStackData[1].count, addStatusEffectParams, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger, true, false, false);
            }
        }
        // All work happens before this point; the coroutine never waits.
        yield break;
    }
    // ..................................................................................................................

    private bool ShouldApplyStatus1(CardEffectState cardEffectState, CharacterState characterState)
    {
        // An empty list means neither status applies.
        if (cardEffectState.GetSourceCardEffectData().GetParamStatusEffects().Length < 1)
        {
            return false;
        }

        bool applyStatusIfAbove = cardEffectState.GetParamBool();
        // ParamInt is read as a whole percent, so 50 becomes 0.5.
        float percentHealth = cardEffectState.GetParamInt() / 100f;

        if (applyStatusIfAbove)
        {
            // The HP threshold is rounded up. With max HP 15 at 50 the threshold is ceil(7.5) = 8,
            // so above mode accepts HP 8 or more and the default mode accepts HP 7 or less.
            return characterState.GetHP() >= Mathf.CeilToInt(percentHealth * characterState.GetMaxHP());
        }
        else
        {
            return characterState.GetHP() < Mathf.CeilToInt(percentHealth * characterState.GetMaxHP());
        }
    }
    // ..................................................................................................................

    private bool ShouldApplyStatus2(CardEffectState cardEffectState, CharacterState characterState)
    {
        if (cardEffectState.GetSourceCardEffectData().GetParamStatusEffects().Length < 2)
        {
            return false;
        }

        // This is the exact complement of the first test, so every target falls into exactly one
        // of the two.
        return !ShouldApplyStatus1(cardEffectState, characterState);
    }

    // ..................................................................................................................

    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        // Both configured statuses are listed for tooltips, whichever one a target would get.
        GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
    }

    public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
    {
        foreach (StatusEffectStackData statusEffectStackData in cardEffectData.GetParamStatusEffects())
        {
            outStatusIdList.Add(statusEffectStackData.statusId);
        }
    }
    // ..................................................................................................................
}
