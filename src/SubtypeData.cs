/*
 * Describes one card subtype as a localization key plus one flag for each special subtype.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public sealed class SubtypeData
{
    [SerializeField, LocalizedTextKey(true, true)] private string _subtype;
    [SerializeField] private bool _isChampion;
    [SerializeField] private bool _isNone;
    [SerializeField] private bool _isTreasureCollector;
    [SerializeField] private bool _isImp;
    [SerializeField] private bool _isPyre;
    [SerializeField] private bool _isDragon;
    [SerializeField] private bool _isDemon;
    
    /// <summary>
    /// The shared sentinel that SubtypeManager returns when a key is not found. Its IsNone flag is
    /// set and every other flag is false.
    /// </summary>
    public static readonly SubtypeData None = new SubtypeData()
    {
        _subtype = "SubtypeData_None",
        _isNone = true,
    };
    
    public string Key => _subtype;
    /// <summary>
    /// Localizes the key on every read.
    /// </summary>
    public string LocalizedName => _subtype.Localize();
    public bool IsChampion => _isChampion;
    public bool IsNone => _isNone;
    public bool IsTreasureCollector => _isTreasureCollector;
    public bool IsImp => _isImp;
    public bool IsPyre => _isPyre;
    public bool IsDragon => _isDragon;
    public bool IsDemon => _isDemon;
}
