/*
 * Holds the serialized spawn setup for a scenario: ordered wave pools, an optional boss with a
 * hard variant, and lists of true final bosses, plus runtime state for one run. Waves are filtered
 * by the mutators or relics the save owns. GetGroup then maps a running group index onto the
 * unlocked waves and caches one random group per index. Special characters are registered with
 * SetSpecialCharacters, which must come before HasSpecialCharacter and GetRandomSpecialCharacter
 * for the same type. Each pick counts toward that type's quota, and ResetState clears all runtime
 * caches and counters.
 */
using System;
using System.Collections.Generic;
using Malee;
using UnityEngine;
using UnityEngine.Serialization;
using LansaLix;


[Serializable]
public sealed class SpawnPatternData
{
    [Serializable]
    public class SpawnGroupPoolsDataList : ReorderableArray<SpawnGroupPoolData>
    {
    }


    [Serializable]
    public sealed class TrueFinalBoss
    {
        public List<CharacterData> characters = new List<CharacterData>();
    }


    private sealed class CharacterDataWrapper
    {
        public int index;
        public CharacterData data;
        public bool useVariant = false;

        public CharacterDataWrapper(int index, CharacterData data)
        {
            this.index = index;
            this.data = data;
        }
    }


    public enum BossType
    {
        None,
        OuterTrainBoss,
        TrueFinalBoss
    }


    public enum SpecialCharacterType
    {
        Treasure,
        Traitor
    }


    /// <summary>
    /// Sentinel count meaning the group sequence never ends; GetNumGroups returns -1 for looping
    /// scenarios unless the true count is requested.
    /// </summary>
    public const int InfiniteLoopingGroupCount = -1;

    [SerializeField] private bool isLoopingScenario = false;
    [SerializeField] [Reorderable("name", null, null)] private SpawnGroupPoolsDataList spawnGroupWaves = new();
    [SerializeField] private BossType bossType = BossType.None;
    /// <summary>
    /// The FormerlySerializedAs attributes let Unity load values serialized under the listed field
    /// names into this field.
    /// </summary>
    [SerializeField] [FormerlySerializedAs("finalBossCharacter"), FormerlySerializedAs("outerTrainBossCharacter")] private CharacterData bossCharacter = null;
    [SerializeField] [FormerlySerializedAs("harderOuterTrainBossCharacter")] private CharacterData hardBossCharacter = null;


    /// <summary>
    /// Runtime-only state, not saved with the asset and emptied by ResetState. This map keeps the
    /// group chosen for each requested index, so repeated calls return the same random pick.
    /// </summary>
    [NonSerialized] private Dictionary<int, SpawnGroupData> groupIndexToGroupData = new();
    [NonSerialized] private Dictionary<SpecialCharacterType, CharacterData[]> specialCharacters = new();
    /// <summary>
    /// Quota and tally per special type, compared by HasSpecialCharacter.
    /// </summary>
    [NonSerialized] private Dictionary<SpecialCharacterType, int> numSpecialCharactersToSpawn = new();
    [NonSerialized] private Dictionary<SpecialCharacterType, int> numSpecialCharactersSpawned = new();

    [SerializeField] private List<TrueFinalBoss> trueFinalBosses = new List<TrueFinalBoss>();


    public void ResetState()
    {
        this.groupIndexToGroupData.Clear();
        this.specialCharacters.Clear();
        this.numSpecialCharactersToSpawn.Clear();
        this.numSpecialCharactersSpawned.Clear();
    }


    /// <summary>
    /// Appends, in authored order, each wave that has no required mutator or whose mutator the save
    /// owns as a mutator or as a relic. Results are appended rather than replaced, so callers pass
    /// an empty list.
    /// </summary>
    public void GetUnlockedWaves(SaveManager saveManager, List<SpawnGroupPoolData> results)
    {
        for (int i = 0; i < this.spawnGroupWaves.Length; i++)
        {
            SpawnGroupPoolData spawnGroupPoolData = this.spawnGroupWaves[i];
            MutatorData requiredMutator = spawnGroupPoolData.GetRequiredMutator();
            bool flag = true;
            if (requiredMutator != null)
            {
                flag = saveManager.GetHasMutator(requiredMutator) || saveManager.GetHasRelic(requiredMutator);
            }

            if (flag)
            {
                results.Add(spawnGroupPoolData);
            }
        }
    }


    /// <summary>
    /// For example, with 4 unlocked waves this returns 4, or -1 when the scenario loops and
    /// getTrueCount is false. The pooled list goes back to the pool when the using block exits, the
    /// early returns included.
    /// </summary>
    public int GetNumGroups(SaveManager saveManager, bool getTrueCount = false)
    {
        using (GenericPools.GetList(out List<SpawnGroupPoolData> list))
        {
            this.GetUnlockedWaves(saveManager, list);
            if (getTrueCount)
            {
                return list.Count;
            }
            if (!this.isLoopingScenario)
            {
                return list.Count;
            }
            return -1;
        }
    }


    public SpawnGroupData GetGroup(SaveManager saveManager, int groupIndex)
    {
        if (!this.groupIndexToGroupData.ContainsKey(groupIndex))
        {
            using (GenericPools.GetList(out List<SpawnGroupPoolData> list))
            {
                this.GetUnlockedWaves(saveManager, list);
                // The index wraps over the unlocked waves: with 3 unlocked, group index 7 uses
                // wave 7 % 3 = 1, the second one. The wave pool picks a random group once for this
                // index, and the cache reuses it afterwards.
                this.groupIndexToGroupData[groupIndex] = list[groupIndex % this.GetNumGroups(saveManager, true)].GetRandomGroup();
            }
        }
        return this.groupIndexToGroupData[groupIndex];
    }


    /// <summary>
    /// The type must have been registered by SetSpecialCharacters, or the dictionary lookup throws.
    /// This method does not consult the quota; it only bumps the spawned tally, and
    /// HasSpecialCharacter does the quota check.
    /// </summary>
    public CharacterData GetRandomSpecialCharacter(SpecialCharacterType characterType)
    {
        CharacterData[] array = this.specialCharacters[characterType];
        if (array != null)
        {
            int randomIndex = RandomManager.Range(0, array.Length, RngId.Spawning);
            this.numSpecialCharactersSpawned[characterType]++;
            return array[randomIndex];
        }
        return null;
    }


    public bool HasSpecialCharacter(SpecialCharacterType characterType)
    {
        // Example: with a quota of 2, this stays true until the second GetRandomSpecialCharacter
        // pick and is false after it.
        return this.specialCharacters[characterType] != null && this.specialCharacters[characterType].Length != 0 && this.numSpecialCharactersToSpawn[characterType] > this.numSpecialCharactersSpawned[characterType];
    }


    public void SetSpecialCharacters(SpecialCharacterType characterType, CharacterData[] setCharacters, int numToSpawn)
    {
        this.specialCharacters[characterType] = setCharacters;
        // A null or empty array forces the quota to 0, and a negative quota is raised to 0.
        // Registering a type again resets its spawned tally.
        if (this.specialCharacters[characterType] == null || this.specialCharacters[characterType].Length == 0)
        {
            numToSpawn = 0;
        }
        this.numSpecialCharactersToSpawn[characterType] = Mathf.Max(0, numToSpawn);
        this.numSpecialCharactersSpawned[characterType] = 0;
    }

    public bool GetIsLoopingScenario()
    {
        return this.isLoopingScenario;
    }


    public BossType GetBossType()
    {
        return this.bossType;
    }


    /// <summary>
    /// True for both OuterTrainBoss and TrueFinalBoss, since only None is excluded.
    /// </summary>
    public bool IsOuterTrainBoss()
    {
        return this.GetBossType() != BossType.None;
    }


    public CharacterData GetOuterTrainBossCharacter(bool hardBossEnabled = false)
    {
        // Falls back to the normal boss when no hard variant is assigned.
        if (hardBossEnabled && this.hardBossCharacter != null)
        {
            return this.hardBossCharacter;
        }
        return this.bossCharacter;
    }


    public List<TrueFinalBoss> GetTrueFinalBosses()
    {
        return this.trueFinalBosses;
    }


    /// <summary>
    /// Adds every character from the waves, both bosses and all true final boss lists. It then adds
    /// one more level: the characters the collected ones report through AddSpawnedCharacterData.
    /// Those are gathered in a separate list first, because the collection cannot change while it
    /// is being enumerated. Characters added by that second pass are not expanded again. Whether
    /// duplicates are kept depends on the collection passed in.
    /// </summary>
    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (SpawnGroupPoolData spawnGroupPoolData in this.spawnGroupWaves)
        {
            spawnGroupPoolData.CollectReferencedCharacters(collected);
        }
        if (this.bossCharacter != null)
        {
            collected.Add(this.bossCharacter);
        }
        if (this.hardBossCharacter != null)
        {
            collected.Add(this.hardBossCharacter);
        }
        foreach (TrueFinalBoss trueFinalBoss in this.trueFinalBosses)
        {
            foreach (CharacterData item in trueFinalBoss.characters)
            {
                collected.Add(item);
            }
        }
        List<CharacterData> list = new List<CharacterData>();
        foreach (CharacterData characterData in collected)
        {
            characterData.AddSpawnedCharacterData(list);
        }
        for (int j = 0; j < list.Count; j++)
        {
            if (list[j] != null)
            {
                collected.Add(list[j]);
            }
        }
    }
}
