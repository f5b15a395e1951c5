/*
 * Serializable list of run IDs with a lazily built, unserialized HashSet for lookups. The set is
 * built on first access and doesn't follow later changes to the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class RunListData
{
    [SerializeField] List<string> gameRunIds = new List<string>();

    [NonSerialized] HashSet<string> gameRunIdsHashSet;

    public List<string> GetGameRunIds()
    {
        return gameRunIds;
    }

    public HashSet<string> RunIdsHashSet
    {
        get
        {
            gameRunIdsHashSet = gameRunIdsHashSet ?? new HashSet<string>(gameRunIds);
            return gameRunIdsHashSet;
        }
    }
}
