/*
 * Asset that maps character data entries to replacements; TryGetSubstitution scans the entries in
 * order and returns the first whose before-unit has the same ID as the given character.
 */
using LansaLix;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CharacterSubstitution", menuName = "Hades/CharacterSubstitution", order = 2012)]
public sealed class CharacterSubstitution : ScriptableObject
{
    [System.Serializable]
    public sealed class Entry
    {
        [SerializeField]
        [AssertNotNull]
        public CharacterData UnitBefore;

        [SerializeField]
        [AssertNotNull]
        public CharacterData UnitAfter;
    }

    [SerializeField]
    private List<Entry> entries = new List<Entry>();

    public IReadOnlyList<Entry> Entries => entries;

    public bool TryGetSubstitution(CharacterData characterToSubstitute, out CharacterData value)
    {
        bool success = false;
        value = null;
        foreach (var entry in entries)
        {
            // Because entries are matched by ID, the first matching entry wins when there are
            // duplicates; with no match, value stays null and the method returns false.
            if (entry.UnitBefore.GetID() == characterToSubstitute.GetID())
            {
                value = entry.UnitAfter;
                success = true;
                break;
            }
        }
        return success;
    }
}
