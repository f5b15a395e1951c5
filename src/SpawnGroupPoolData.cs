/*
 * Holds a named pool of spawn groups and an optional required mutator for callers to check. It
 * picks one group at random or gathers every character the groups reference.
 */
using System.Collections.Generic;
using Malee;
using UnityEngine;

[System.Serializable]
public class SpawnGroupPoolData
{
    [SerializeField]
    private string name = "Spawn Wave";

    [SerializeField]
    [Reorderable(null, "Spawn Group", null)]
    private SpawnGroupDataList possibleGroups = new SpawnGroupDataList();
    
    [SerializeField]
    private MutatorData requiredMutator;

    [System.Serializable]
    public class SpawnGroupDataList : ReorderableArray<SpawnGroupData>
    {
    }

    public int GetNumGroups()
    {
        return possibleGroups.Length;
    }

    public MutatorData GetRequiredMutator()
    {
        return requiredMutator;
    }

    public SpawnGroupData GetRandomGroup()
    {
        // Uses the RngId.Spawning stream rather than the non-deterministic stream used for battle
        // music.
        int index = RandomManager.Range(0, possibleGroups.Length, RngId.Spawning);

        return possibleGroups[index];
    }

    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (SpawnGroupData groupData in possibleGroups)
        {
            groupData.CollectReferencedCharacters(collected);
        }
    }
}
