/*
 * Asset holding two inspector-edited lists of logbook enemy entries, a general one and a
 * Railforged one, each exposed read-only while the serialized list stays private. Each entry pairs
 * a main CharacterData with optional variants and a display offset and scale. Two methods flatten
 * the variants of flagged entries into a new list.
 */
using LansaLix;
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "EnemyLogbookSortData", menuName = "Hades/EnemyLogbookSortData", order = 2515)]
public sealed class EnemyLogbookSortData : ScriptableObject
{
    public IReadOnlyList<LogbookEnemyEntry> EnemyCharacterDatas => enemyCharacterDatas;

    [SerializeField] private List<LogbookEnemyEntry> enemyCharacterDatas = new List<LogbookEnemyEntry>();

    public IReadOnlyList<LogbookEnemyEntry> RailforgedCharacterDatas => railforgedCharacterDatas;

    [SerializeField] private List<LogbookEnemyEntry> railforgedCharacterDatas = new List<LogbookEnemyEntry>();

    [Serializable]
    public sealed class LogbookEnemyEntry
    {
        [SerializeField, AssertNotNull]
        public CharacterData CharacterData;

        [SerializeField]
        public bool HasMultipleVariants;

        [SerializeField]
        public List<CharacterData> VariantCharacterDatas;

        [SerializeField]
        public Vector2 Offset = Vector2.zero;

        [SerializeField]
        public float Scale = 1f;
    }

    /// <summary>
    /// Builds a fresh list on each call. Duplicates across entries are kept, and null elements
    /// inside a variant list are copied as they are.
    /// </summary>
    public List<CharacterData> GetAllVariantCharacterDatas()
    {
        List<CharacterData> variants = new List<CharacterData>();

        foreach (LogbookEnemyEntry entry in enemyCharacterDatas)
        {
            // Both checks must pass: a filled variant list is skipped when the flag is off, and a
            // null list is skipped even when the flag is on.
            if (entry.VariantCharacterDatas != null && entry.HasMultipleVariants)
            {
                variants.AddRange(entry.VariantCharacterDatas);
            }
        }

        return variants;
    }

    /// <summary>
    /// Uses the same filter as the method above, applied to the Railforged list.
    /// </summary>
    public List<CharacterData> GetAllRailforgedVariantCharacterDatas()
    {
        List<CharacterData> variants = new List<CharacterData>();

        foreach (LogbookEnemyEntry entry in railforgedCharacterDatas)
        {
            if (entry.VariantCharacterDatas != null && entry.HasMultipleVariants)
            {
                variants.AddRange(entry.VariantCharacterDatas);
            }
        }

        return variants;
    }
}
