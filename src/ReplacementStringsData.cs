/*
 * Asset that holds a list of keyword entries, each paired with a localization key for the
 * replacement text, and exposes them as an enumerable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ReplacementStringData
{
    [SerializeField]
    private string _keyword;
    /// <summary>
    /// This holds a localization key, not the final text.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string _replacement;
    
    public string Keyword => _keyword;
    public string ReplacementTextKey => _replacement;
}

[CreateAssetMenu(fileName = "ReplacementStringsData", menuName = "Hades/ReplacementStringsData", order = 2505)]
public class ReplacementStringsData : ScriptableObject
{
    [SerializeField]
    private List<ReplacementStringData> _replacementStrings = new List<ReplacementStringData>();
    public IEnumerable<ReplacementStringData> GetReplacementStrings()
    {
        // Returns the backing list itself.
        return _replacementStrings;
    }
}
