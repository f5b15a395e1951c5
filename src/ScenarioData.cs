/*
 * Describes one battle scenario as an editor-made asset: spawn pattern, boss data, starting
 * energy, enemy relics, treasure units, trials, intro display content and a fixed card list. Most
 * members just return a serialized field. The real logic is in three places: choosing enemy relics
 * by a flag, putting the save's generated boss first among the displayed enemies, and gathering
 * every referenced character into a caller's collection. Boss picks go through bossVariant and
 * return null when none is set.
 */
using System.Collections.Generic;
using Malee;
using UnityEngine;

[CreateAssetMenu(fileName = "Scenario", menuName = "Hades/Scenario", order = 2301)]
public sealed class ScenarioData : GameData, ICheatSearchable {
    [SerializeField] SpawnPatternData spawnPattern;
    /// <summary>
    /// bossVariant is optional. GetBossAtIndex and GenerateRandomBoss return null when it is
    /// unassigned, and CollectReferencedCharacters skips it.
    /// </summary>
    [Header("In-Train Boss Fields")]
    [SerializeField] BossVariantSpawnData bossVariant;
    [Header("General Fields")]
    [SerializeField] int startingEnergy;
    [SerializeField] ScenarioDifficulty difficulty;
    [SerializeField] Sprite bossIcon;
    [SerializeField] Sprite bossPortrait;
    [SerializeField] GameObject mapNodePrefab;
    /// <summary>
    /// Used as the enemy relic set unless the flag passed to GetEnemyRelicData selects
    /// titanTrialSin instead.
    /// </summary>
    [SerializeField] RelicData[] enemyBlessingData;
    [SerializeField] RelicData titanTrialSin;
    [SerializeField] string battleTrackNameData;

    [Header("Treasure Units")]
    [SerializeField] int minTreasureUnits;
    /// <summary>
    /// Returned as stored; nothing in this class checks that the minimum is at most the maximum.
    /// </summary>
    [SerializeField] int maxTreasureUnits;
    [SerializeField] CharacterData[] treasureCharacterPool;

    [Header("Trial Data")]
    [SerializeField] TrialDataList trials;

    [Header("Battle Info Content")]
    [SerializeField, LocalizedTextKey(false, true)]
    string battleNameKey;
    [SerializeField, LocalizedTextKey(false, true)]
    string battleDescriptionKey;
    [SerializeField]
    List<CharacterData> displayedEnemies;
    [SerializeField]
    List<Vector2> displayedEnemyOffsets;
    [SerializeField]
    string bossSpawnSFXCue;
    [SerializeField]
    BackgroundData backgroundData;

    /// <summary>
    /// The field initializer gives a non-null list even before the asset is first serialized.
    /// </summary>
    [Header("FTUE Card Draw Data")]
    [SerializeField, Reorderable(null, "Card", null)] FtueCardDrawDataList ftueCardDrawData = new FtueCardDrawDataList();

    public SpawnPatternData GetSpawnPattern() {
        return spawnPattern;
    }

    public int GetStartingEnergy() {
        return startingEnergy;
    }

    public ScenarioDifficulty GetDifficulty() {
        return difficulty;
    }

    public Sprite GetBossIcon() {
        return bossIcon;
    }

    public Sprite GetBossPortrait() {
        return bossPortrait;
    }

    public GameObject GetMapNodePrefab() {
        return mapNodePrefab;
    }

    public string GetBattleTrackNameData() {
        return battleTrackNameData;
    }

    public string GetBattleName() {
        return battleNameKey.Localize();
    }

    public string GetBattleDescription() {
        return battleDescriptionKey.Localize();
    }

    /// <summary>
    /// Reads spawnPattern without a null check, so it requires a spawn pattern to be assigned, as
    /// GetOuterTrainBoss does too.
    /// </summary>
    public bool HasOuterTrainBoss() {
        return spawnPattern.IsOuterTrainBoss();
    }

    /// <summary>
    /// Returns null when the spawn pattern has no outer-train boss; otherwise the flag picks which
    /// variant the pattern supplies.
    /// </summary>
    public CharacterData GetOuterTrainBoss(bool hardBossEnabled) {
        if (!spawnPattern.IsOuterTrainBoss()) {
            return null;
        }
        return spawnPattern.GetOuterTrainBossCharacter(hardBossEnabled);
    }

    public string Cheat_GetNameEnglish() {
        return battleNameKey.LocalizeEnglish();
    }

    public List<CharacterData> GetDisplayedEnemies(SaveManager saveManager) {
        // Capacity leaves room for the boss. With three displayed enemies and a generated boss,
        // the result has four entries, boss first. A new list is built on each call, so callers
        // can change it without touching the asset.
        List<CharacterData> list = new List<CharacterData>(displayedEnemies.Count + 1);
        CharacterData boss = saveManager.GetGeneratedBoss();
        if (boss != null) {
            list.Add(boss);
        }
        list.AddRange(displayedEnemies);
        return list;
    }

    public List<Vector2> GetDisplayedEnemyOffsets() {
        return displayedEnemyOffsets;
    }

    public string GetBossSpawnSFXCue() {
        return bossSpawnSFXCue;
    }

    public BackgroundData GetBackgroundData() {
        return backgroundData;
    }

    public RelicData[] GetEnemyRelicData() {
        return enemyBlessingData;
    }

    public RelicData GetTitanTrialSin() {
        return titanTrialSin;
    }

    /// <summary>
    /// Deferred iterator. With the flag set it yields only titanTrialSin, which is one element even
    /// if that field is null; otherwise it yields each enemyBlessingData entry in order.
    /// </summary>
    public IEnumerable<RelicData> GetEnemyRelicData(bool titanTrialEnabled) {
        if (titanTrialEnabled) {
            yield return titanTrialSin;
        } else {
            foreach (RelicData data in enemyBlessingData) {
                yield return data;
            }
        }
    }

    public int GetMinTreasureUnits() {
        return minTreasureUnits;
    }

    public int GetMaxTreasureUnits() {
        return maxTreasureUnits;
    }

    public CharacterData[] GetTreasureCharacterPool() {
        return treasureCharacterPool;
    }

    public TrialDataList GetTrialDataList() {
        return trials;
    }

    public List<CardData> GetFtueCardDrawData() {
        // Returns a copy, so changes made by the caller do not reach the serialized list.
        return new List<CardData>(ftueCardDrawData);
    }

    public CharacterData GetBossAtIndex(int index) {
        return bossVariant?.GetBossAtIndex(index);
    }

    public CharacterData GenerateRandomBoss() {
        return bossVariant?.GenerateRandomBoss(RngId.BossGeneration);
    }

    /// <summary>
    /// Adds every character reachable from this asset: the spawn pattern, treasure pool, each enemy
    /// relic, the titan sin, each trial's Sin, the boss variant and the displayed enemies. Nothing
    /// is de-duplicated here, so repeats collapse only if the caller passes a set.
    /// </summary>
    public void CollectReferencedCharacters(ICollection<CharacterData> collected) {
        spawnPattern?.CollectReferencedCharacters(collected);
        if (treasureCharacterPool != null) {
            foreach (CharacterData characterData in treasureCharacterPool) {
                collected.Add(characterData);
            }
        }
        if (enemyBlessingData != null) {
            foreach (RelicData relicData in enemyBlessingData) {
                relicData.CollectReferencedCharacters(collected);
            }
        }
        if (titanTrialSin != null) {
            titanTrialSin.CollectReferencedCharacters(collected);
        }
        if (trials != null) {
            foreach (TrialData trialData in trials.TrialsData) {
                trialData.Sin.CollectReferencedCharacters(collected);
            }
        }
        if (bossVariant != null) {
            bossVariant.CollectReferencedCharacters(collected);
        }
        foreach (CharacterData characterData in displayedEnemies) {
            collected.Add(characterData);
        }
    }

    public void CollectBattleIntroCharacters(ICollection<CharacterData> collected, SaveManager saveManager) {
        foreach (CharacterData character in GetDisplayedEnemies(saveManager)) {
            collected.Add(character);
        }
        // The hard-boss flag comes from the save's special-character setting, so the intro shows
        // the same outer-train boss variant that GetOuterTrainBoss picks for this save.
        CharacterData outerTrainBoss = GetOuterTrainBoss(saveManager.GetSpecialCharacterEnabled(SpecialCharacterType.HarderOuterTrainBossCharacter));
        if (outerTrainBoss != null) {
            collected.Add(outerTrainBoss);
        }
    }

    /// <summary>
    /// Closes the generic ReorderableArray over CardData so the field above has a concrete
    /// serializable type.
    /// </summary>
    [System.Serializable]
    public class FtueCardDrawDataList : ReorderableArray<CardData> { }
}
