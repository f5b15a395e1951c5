/*
 * Lets a card that can't be afforded with ember be paid for with pyre health. The test method
 * allows this only when the scale from data is positive, the card isn't already affordable, and
 * the card isn't a consume-remaining cost type. The apply method charges the scale times the
 * card's current cost in tower HP. It then queues an OnHit trigger on the pyre heart that carries
 * the amount paid. The apply method repeats none of the test's checks.
 */
using LansaLix.Logging;

public sealed class RelicEffectPayCardCostWithPyreHealth : RelicEffectBase, IPayCardCostWithoutEmberRelicEffect
{
    private int healthCostScale;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Health for Energy Cost Scale", "e.g. Scale=3 means if it costs 1 Ember, it takes 3 Pyre Health") },
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        healthCostScale = relicEffectData.GetParamInt();
    }

    public bool TestRelicEffectPayCardCostWithoutEmber(CardState cardToPlay, RoomState roomState, bool isCurrentlyAffordable, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A zero scale would make the card free, and a negative one would raise tower HP in the
        // apply method. Both are therefore logged as data errors and refused.
        if (healthCostScale <= 0)
        {
            Log.Error(LogGroups.Engine, $"[RelicEffectPayCardCostWithPyreHealth] Expect a scaling value data setting > 0", LogOptions.None);
            return false;
        }

        // Do not allow if already affordable
        if (isCurrentlyAffordable)
        {
            return false;
        }
        
        // Special case with IsConsumeRemainingEnergyCostType do not allow
        if (cardToPlay.IsConsumeRemainingEnergyCostType())
        {
            return false;
        }

        return true;
    }

    public void ApplyRelicEffectPayCardCostWithoutEmber(CardState cardToPlay, RoomState roomState, bool isCurrentlyAffordable, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        PlayerManager playerManager = coreGameManagers.GetPlayerManager();

        // The cost is recomputed with the current managers and room state, so any cost modifiers
        // in force at play time are included.
        int cost = cardToPlay.GetCost(cardStatistics, monsterManager, relicManager, roomState);
        // Example: scale 3 and a cost of 2 give 6 pyre health.
        int health = healthCostScale * cost;

        // The amount is negated because AdjustTowerHP takes a change in HP. The flag lets
        // damage-taken relic effects fire on this payment.
        playerManager.AdjustTowerHP(-health, triggerDamageTakenRelicEffects: true);

        CharacterState pyreHeart = coreGameManagers.GetRoomManager().GetPyreRoom().GetPyreHeart();
		// paramInt carries the health paid, so OnHit trigger handlers on the pyre heart see the
		// amount as the hit value.
		coreGameManagers.GetCombatManager().QueueTrigger(pyreHeart, CharacterTriggerData.Trigger.OnHit, null, canAttackOrHeal: true, canFireTriggers: true, new CharacterState.FireTriggersData
        {paramInt = health, paramInt2 = 0});
    }
}
