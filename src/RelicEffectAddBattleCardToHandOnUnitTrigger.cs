/*
 * Relic effect fired by character triggers. When a character of the configured team and subtype
 * raises the configured trigger, it adds a set number of random cards from the inherited card pool
 * to the hand, each with an optional temporary upgrade. Cards are added one at a time, each after
 * its assets finish loading through a loading screen task. The relic is reported as triggered once
 * if any add succeeded. Preview mode is excluded.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix.Loading;
using UnityEngine;

public sealed class RelicEffectAddBattleCardToHandOnUnitTrigger : RelicEffectAddCardBase
    , ICharacterActionRelicEffect
    , ITriggerRelicEffect
{
    private CharacterTriggerData.Trigger trigger;
    private Team.Type sourceTeam;
    /// <summary>
    /// Stays None until Initialize reads the configured subtype.
    /// </summary>
    private SubtypeData characterSubtype = SubtypeData.None;
    private int count;

    private CardUpgradeData upgradeData;
    
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
             { RelicEffectFieldNames.ParamCardPool.GetFieldName(), new PropDescription("Card Pool")},
             { RelicEffectFieldNames.ParamSourceTeam.GetFieldName(), new PropDescription("Source Team")},
             { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Count")},
             { RelicEffectFieldNames.ParamTrigger.GetFieldName(), new PropDescription("Trigger")},
             { RelicEffectFieldNames.ParamCharacterSubtype.GetFieldName(), new PropDescription("Required Subtype")},
             { RelicEffectFieldNames.ParamCardUpgradeData.GetFieldName(), new PropDescription("Temp Upgrade")},
        };
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The subtype check runs first, so a failing subtype rejects the event before trigger and
        // team are compared.
        if(!relicEffectParams.characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(relicEffectParams.characterState, characterSubtype))
        {
            return false;
        }

        if (relicEffectParams.trigger == trigger)
        {
            if (relicEffectParams.characterState.GetTeamType() == sourceTeam)
            {
                // Only OnDeath has the revival rule; other triggers pass as soon as trigger and
                // team match.
                if (trigger == CharacterTriggerData.Trigger.OnDeath)
                {
                    if (relicEffectParams.characterState.IsAlive) // character already alive, meaning this character was revived
                    {
                        // For a revived character, OnDeath fires this only when paramInt is
                        // 1.
                        if (relicEffectParams.paramInt != 1)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }
        return false;
    }

    
    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool relicTriggered = false;

        var cardManager = coreGameManagers.GetCardManager();
        var relicManager = coreGameManagers.GetRelicManager();

        // Runs count times, and Initialize makes count at least 1.
        for (int i = 0; i < count; ++i)
        {
            // The pool is checked on each pass; with no pool nothing is added and the relic is not
            // reported.
            if (cardPool != null)
            {
                var newCardData = cardPool.GetRandomChoice(RngId.Battle);

                CardManager.AddCardUpgradingInfo addCardUpgradingInfo = null;
                // With no upgrade configured the info stays null, so the card is added without
                // upgrade settings.
                if (upgradeData != null)
                {
                    addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();
                    addCardUpgradingInfo.tempCardUpgrade = true;
                    addCardUpgradingInfo.upgradeDatas.Add(upgradeData);
                }

                bool loadingDone = false;
               
                // Loads the card's assets through a loading screen task; the flag is set in its
                // completion callback.
                LoadingScreen.AddTask(new LoadAdditionalCards(new List<CardData>{newCardData}, true, LoadingScreen.DisplayStyle.Spinner, () =>
                {
                    loadingDone = true;
                }));

                // The coroutine pauses until the load callback runs, so cards are loaded and added
                // strictly one after another.
                yield return new WaitUntil(() => loadingDone);
                
                // Passes the pass index and the total count to the placement-aware add.
                var resultAddedCard = cardManager.AddNewCardWithSpecialPlacement(newCardData, CardPile.HandPile, true, false, i, count, addCardUpgradingInfo);
                if (resultAddedCard != null)
                {
                    relicTriggered = true;
                }
            }
        }
        
        // Reported once for the whole batch, and only if at least one card was actually added.
        if (relicTriggered)
        {
            NotifyRelicTriggered(relicManager, relicEffectParams.characterState);
        }
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);

        trigger = relicEffectData.GetParamTrigger();
        sourceTeam = relicEffectData.GetParamSourceTeam();
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        // Example: a configured 0 or a negative value becomes 1, while 3 stays 3.
        count = Mathf.Max(relicEffectData.GetParamInt(), 1);

        upgradeData = relicEffectData.GetParamCardUpgradeData();
    }

    public CharacterTriggerData.Trigger GetTrigger()
    {
        return trigger;
    }

    public bool HideTriggerTooltip()
    {
        return false;
    }
    
}
