/*
 * Defines a selectable train: localized name and description keys, a pyre room, unlock criteria,
 * and the sprites used in selection and menus. The train prefab and icon are addressable
 * references whose Asset stays null until loaded elsewhere. GetAddressableAssets hands both
 * references to the owner that loads them. Callers check IsPrefabLoaded or IsTrainIconLoaded
 * before using GetLoadedPrefab or GetTrainIcon.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;

public sealed class TrainData : GameData, IAssetKey, IAddressableAssetOwner, IHasUnlockCriteria, IDataID, ICheatSearchable
{
    [SerializeField]
    [LocalizedTextKey]
    private string nameKey = string.Empty,
        descriptionKey = string.Empty;

    [SerializeField]
    [AssertNotNull]
    private AssetReferenceGameObject prefabRef = default;
    [SerializeField]
    [AssertNotNull]
    private RoomData pyreRoom = default;
    [SerializeField]
    [AssertNotNull]
    private AssetReferenceSprite trainIconRef = default;
    [SerializeField]
    [AssertNotNull]
    private Sprite trainSelectionIcon = default;
    [SerializeField]
    [AssertNotNull]
    private Sprite trainSprite = default;
    
    [SerializeField]
    private UnlockCriteria unlockData = new();

    [SerializeField]
    [AssertNotNull]
    private Sprite imageMenuUnlocked = default;
    [SerializeField]
    [AssertNotNull]
    private Sprite imageMenuActive = default;

    /// <summary>
    /// Uses the asset's object name as its key, so renaming the asset changes the key.
    /// </summary>
    public string GetAssetKey()
    {
        return name;
    }
    public string GetNameKey()
    {
        return nameKey;
    }
    public string GetName()
    {
        // Looks up the translation each call rather than caching it.
        return nameKey.Localize();

    }
    public string GetDescription()
    {
        return descriptionKey.Localize();
    }
    public RoomData GetPyreRoom()
    {
        return pyreRoom;
    }

    public bool IsPrefabLoaded()
    {
        return prefabRef.Asset != null;
    }
    /// <summary>
    /// Returns null before the prefab reference has been loaded, or if the loaded asset is not a
    /// GameObject.
    /// </summary>
    public GameObject GetLoadedPrefab()
    {
       return prefabRef.Asset as GameObject;

    }
    public bool IsTrainIconLoaded()
    {
        return trainIconRef.Asset != null;
    }
    /// <summary>
    /// Returns null until trainIconRef has been loaded.
    /// </summary>
    public Sprite GetTrainIcon()
    {
        return trainIconRef.Asset as Sprite;
    }
    public Sprite GetTrainSelectionIcon()
    {
        return trainSelectionIcon;
    }
    public Sprite GetTrainSprite()
    {
        return trainSprite;
    }
    public void GetMainMenuSprites(out Sprite unlockedSprite, out Sprite activeSprite)
    {
        unlockedSprite = imageMenuUnlocked;
        activeSprite = imageMenuActive;
    }
    public UnlockCriteria GetUnlockCriteria()
    {
        return unlockData;
    }
        
    public string Cheat_GetNameEnglish()
    {
        return nameKey.LocalizeEnglish();
    }
    
    /// <summary>
    /// Appends to the caller's list without clearing it, always adding the prefab reference first
    /// and then the icon reference.
    /// </summary>
    public void GetAddressableAssets(List<AssetReference> addressableAssets)
    {
        addressableAssets.Add(prefabRef);
        addressableAssets.Add(trainIconRef);
    }
}
