/*
 * Static queries that pick relics by linked class, unlock level, excluded IDs and DLC availability
 * for the current run. The three pool queries copy the pool into a list borrowed from GenericPools
 * inside a using block and build a separate result list. The borrowed list is released on return
 * while the result stays with the caller. Level-up unlocks work instead from a caller-supplied
 * list packed in RelicUnlockParameters.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public class RelicPoolHelper {
	public static List<CollectableRelicData> GetNonStartingRelicsForClass(RelicPool relicPool, SaveManager saveManager, ClassData classData, List<string> excludeRelicsDataIds) {
		// The run's main class level is the ceiling: only relics whose unlock level is at or below
		// it are kept.
		var mainClassLevel = saveManager.GetMainClassLevelInRun();
		var relicsForClass = new List<CollectableRelicData>();

		if (relicPool == null) {
			Log.Warning(LogGroups.Gameplay, "[RelicPoolHelper.GetNonStartingRelicsForClass]: relicPool is null");
		}

		if (classData == null) {
			Log.Warning(LogGroups.Gameplay, "[RelicPoolHelper.GetNonStartingRelicsForClass]: classData is null");
		}

		if (excludeRelicsDataIds == null) {
			Log.Warning(LogGroups.Gameplay, "[RelicPoolHelper.GetNonStartingRelicsForClass]: excludeRelicsDataIds is null");
		}

		using (GenericPools.GetList(out List<CollectableRelicData> allChoices)) {
			foreach (var relic in relicPool.GetAllChoices(allChoices)) {
				if (relic == null) {
					Log.Warning(LogGroups.Gameplay, "[RelicPoolHelper.GetNonStartingRelicsForClass]: relic is null");
				}

				if (relic.GetLinkedClass() == classData && mainClassLevel >= relic.GetUnlockLevel() && !excludeRelicsDataIds.Contains(relic.GetID()) &&
				    CheckRelicForDLC(relic, saveManager)) {
					relicsForClass.Add(relic);
				}
			}

			return relicsForClass;
		}
	}

	public static List<CollectableRelicData> GetNonClassRelics(RelicPool relicPool, SaveManager saveManager, List<string> excludeRelicsDataIds) {
		var nonClassRelics = new List<CollectableRelicData>();

		using (GenericPools.GetList(out List<CollectableRelicData> allChoices)) {
			foreach (var relic in relicPool.GetAllChoices(allChoices)) {
				// Relics with no linked class count as non-class relics.
				if (relic.GetLinkedClass() == null && !excludeRelicsDataIds.Contains(relic.GetID()) && CheckRelicForDLC(relic, saveManager)) {
					nonClassRelics.Add(relic);
				}
			}

			return nonClassRelics;
		}
	}

	public static List<CollectableRelicData> GetAllRelics(RelicPool relicPool, SaveManager saveManager, List<string> excludeRelicsDataIds) {
		var allRelics = new List<CollectableRelicData>();

		using (GenericPools.GetList(out List<CollectableRelicData> allChoices)) {
			foreach (var relic in relicPool.GetAllChoices(allChoices)) {
				if (!excludeRelicsDataIds.Contains(relic.GetID()) && CheckRelicForDLC(relic, saveManager)) {
					allRelics.Add(relic);
				}
			}

			return allRelics;
		}
	}

	public static List<CollectableRelicData> GetRelicsUnlockedByClassLevelUp(RelicUnlockParameters relicUnlockParameters) {
		int prevLevel = relicUnlockParameters.prevLevel;
		int nextLevel = relicUnlockParameters.nextLevel;
		var unlockedRelics = new List<CollectableRelicData>();

		// Equal or falling levels unlock nothing, so an empty list is returned early.
		if (nextLevel <= prevLevel) {
			return unlockedRelics;
		}

		foreach (var relic in relicUnlockParameters.allRelics) {
			if (relic == null) {
				continue;
			}

			if (relic.GetLinkedClass() != relicUnlockParameters.classData) {
				continue;
			}

			// Archived relics are never reported as newly unlocked.
			if (relic.IsArchived) {
				continue;
			}

			// The unlock level must lie in (prevLevel, nextLevel]. For example, going from 2 to 4
			// unlocks relics at levels 3 and 4 but not at 2.
			if (prevLevel < relic.GetUnlockLevel() && nextLevel >= relic.GetUnlockLevel()) {
				// bypassDlcCheck skips the DLC test, so relics from DLC disabled for the run are
				// included too.
				if (relicUnlockParameters.bypassDlcCheck || CheckRelicForDLC(relic, relicUnlockParameters.saveManager)) {
					unlockedRelics.Add(relic);
				}
			}
		}

		return unlockedRelics;
	}

	static bool CheckRelicForDLC(CollectableRelicData relic, SaveManager saveManager) {
		return saveManager.IsDlcEnabledForCurrentRun(relic.GetRequiredDLC());
	}

	/// <summary>
	/// Input bundle for GetRelicsUnlockedByClassLevelUp. saveManager is read only for the DLC
	/// check.
	/// </summary>
	public sealed class RelicUnlockParameters {
		public SaveManager saveManager;
		public IReadOnlyList<CollectableRelicData> allRelics;
		public ClassData classData;
		public int prevLevel;
		public int nextLevel;
		public bool bypassDlcCheck;
	}
}
