/*
 * Keeps, for each team and each character trigger, a list of queued card effects together with the
 * card that spawned them. Init builds an entry for every Team.Type and Trigger pair, so any later
 * lookup by such a pair finds a BattleTriggers. Clear empties those lists but keeps the structure.
 * CopyTo writes into the target's existing team entries, so the target must have been through Init
 * first.
 */
using System;
using System.Collections.Generic;

public class BattleTriggeredEvents {
	public Dictionary<Team.Type, TriggerDictionaries> teamTriggerDictionaries = new Dictionary<Team.Type, TriggerDictionaries>();

	public void Init() {
		// Initialize all teams and combat phases
		teamTriggerDictionaries.Clear();
		var teamTypes = Enum.GetValues(typeof(Team.Type));
		var triggerTypes = Enum.GetValues(typeof(CharacterTriggerData.Trigger));
		foreach (Team.Type teamType in teamTypes) {
			teamTriggerDictionaries[teamType] = new TriggerDictionaries();
			foreach (CharacterTriggerData.Trigger combatPhaseTrigger in triggerTypes) {
				// Every trigger gets its own empty BattleTriggers, so callers can add effects
				// without checking whether the key exists.
				teamTriggerDictionaries[teamType].triggerDictionary[combatPhaseTrigger] = new BattleTriggers();
			}
		}
	}

	public void Clear() {
		foreach (var teamPair in teamTriggerDictionaries) {
			foreach (var triggerPair in teamPair.Value.triggerDictionary) {
				var battleTriggeredEvents = triggerPair.Value;
				// Only the effect lists are emptied, so the team and trigger keys stay in place
				// for reuse.
				battleTriggeredEvents.battleTriggeredCardEffects.Clear();
			}
		}
	}

	public void CopyTo(BattleTriggeredEvents copyTo) {
		foreach (var teamPair in teamTriggerDictionaries) {
			Team.Type teamType = teamPair.Key;
			foreach (var triggerPair in teamPair.Value.triggerDictionary) {
				CharacterTriggerData.Trigger combatPhaseTrigger = triggerPair.Key;
				BattleTriggers battleTriggers = triggerPair.Value;
				// A fresh list per trigger keeps later adds and removes on the copy from changing
				// the source's list.
				var copyToBattleTriggers = new BattleTriggers();
				foreach( var battleTriggeredCardEffect in battleTriggers.battleTriggeredCardEffects) {
					var copyBattleTriggeredCardEffects = new BattleTriggeredCardEffects();
					// The cardEffects list itself is assigned by reference, so both instances
					// share it.
					copyBattleTriggeredCardEffects.cardEffects = battleTriggeredCardEffect.cardEffects;
					copyBattleTriggeredCardEffects.spawnerCard = battleTriggeredCardEffect.spawnerCard;
					copyToBattleTriggers.battleTriggeredCardEffects.Add(copyBattleTriggeredCardEffects);
				}
				// Assign the copied list to the copyTo instance
				copyTo.teamTriggerDictionaries[teamType].triggerDictionary[combatPhaseTrigger] = copyToBattleTriggers;
			}
		}
	}

	public class BattleTriggeredCardEffects {
		public CardState spawnerCard;
		public List<CardEffectState> cardEffects = new List<CardEffectState>();
	}

	public class BattleTriggers {
		public List<BattleTriggeredCardEffects> battleTriggeredCardEffects = new List<BattleTriggeredCardEffects>();
	}

	public class TriggerDictionaries {
		public Dictionary<CharacterTriggerData.Trigger, BattleTriggers> triggerDictionary = new Dictionary<CharacterTriggerData.Trigger, BattleTriggers>();
	}
}
