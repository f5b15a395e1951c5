/*
 * When a played card has damaged characters, may apply a list of card effects to each of them.
 * CollectDamageTargets fills a shared list with the last damaged characters of both teams, and
 * both the test and the apply step call it. The test needs at least one damaged character, rolls
 * the chance, and confirms that at least one living target can take the effects. The apply step
 * then applies the effects to each living target and notifies only when a target's spawn point has
 * changed.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectChanceAddEffectOnDamageCardPlayed : RelicEffectBase, ICardPlayedRelicEffect
{
	private int percentChance = 0;
	/// <summary>
	/// A reused gather-settings value that is reset both before and after each collection.
	/// </summary>
	private TargetHelper.CollectTargetsData targetsData;

	private List<CardEffectState> effects = new List<CardEffectState>();
	/// <summary>
	/// Shared between test and apply; each call to CollectDamageTargets clears and refills it.
	/// </summary>
	private List<CharacterState> damageTargets = new List<CharacterState>();

    /// <summary>
    /// Preview is allowed only when the chance is 100 or more, since no roll is needed then.
    /// </summary>
    public override bool CanApplyInPreviewMode => percentChance >= 100;

    public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		var propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("% Chance (out of 100)");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardEffects)] = new PropDescription("Card Effects");
        return propDescriptions;
	}
	
	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);

		percentChance = relicEffectData.GetParamInt();
		
        foreach (CardEffectData cardEffectData in relicEffectData.GetParamCardEffectData())
        {
            var cardEffectState = new CardEffectState();
            cardEffectState.Setup(cardEffectData);
            effects.Add(cardEffectState);
        }
    }

    public override string GetActivatedDescription()
    {
        string key = _srcRelicData.GetRelicActivatedKey();

        // Gives an empty string instead of an untranslated key.
        if (!key.HasTranslation())
        {
            return string.Empty;
        }

        return key.Localize();
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
        CollectDamageTargets(relicEffectParams, coreGameManagers);
        if (damageTargets.Count == 0)
		{
            return false;
        }
        
		// Placed after target check to avoid triggering the RNG unless necessary
		bool percentCheck = percentChance >= 100 || RandomManager.Range(0, 100, RngId.Battle) < percentChance;

        bool canTargetAnyDamagedCharacters = false;
        int roomIndex = relicEffectParams.roomIndex;
        for (int i = 0; i < damageTargets.Count; ++i)
        {
            var target = damageTargets[i];
            // Because && short-circuits, a dead target counts as invalid without calling
            // TestEffects.
            canTargetAnyDamagedCharacters |= 
                target.IsAlive && 
                coreGameManagers.GetCombatManager().TestEffects(effects, roomIndex, null, target, null, null, null, out _, false, null);

            if (canTargetAnyDamagedCharacters)
            {
                // We only care if there are any valid targets
                break;
            }
        }

        return percentCheck && canTargetAnyDamagedCharacters;
	}
	
	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CollectDamageTargets(relicEffectParams, coreGameManagers);
        
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();

        int roomIndex = relicEffectParams.roomIndex;
        // The targets were collected again just above, and each one is checked for being alive at
        // this point.
        foreach(CharacterState target in damageTargets)
		{
			if(target.IsAlive)
			{
				// Saved before the effects so the callback can tell whether the target moved.
				SpawnPoint startingPoint = target.GetSpawnPoint(false);
				yield return combatManager.ApplyEffects(effects, roomIndex, null, false,
					_srcRelicState, target, null, true, null, null,
					delegate(CharacterState c, List<CharacterState> d)
					{
						return OnEffectsApplied(relicManager, target, startingPoint);
					});
			}
		}
		
		yield return combatManager.RemoveDeadCharacters();
    }
    
	private IEnumerator OnEffectsApplied(RelicManager relicManager, CharacterState target, SpawnPoint startingPoint)
	{
		// Notifies only when the target still exists and its spawn point differs from the saved
		// one; effects that leave it in place show no notification.
		if(!target.IsDestroyed && startingPoint != target.GetSpawnPoint(false))
		{
			NotifyRelicTriggered(relicManager, target);
		}
		
		yield break;
	}
	
	private void CollectDamageTargets(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		targetsData.Reset(TargetMode.LastDamagedCharacters);
		// Both teams are combined as flags so damaged heroes and monsters are both gathered.
		targetsData.targetTeamType = (Team.Type.Heroes | Team.Type.Monsters);
		targetsData.roomIndex = relicEffectParams.roomIndex;
		targetsData.inCombat = false;
		targetsData.isTesting = true;
		
		damageTargets.Clear();
		// The list is cleared first, so repeated calls do not pile up targets.
		TargetHelper.CollectTargets(targetsData, coreGameManagers, ref damageTargets);

		// Reset again so no room or test settings stay in the reused value after the collection.
		targetsData.Reset(TargetMode.LastDamagedCharacters);
	}
}
