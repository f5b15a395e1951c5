/*
 * Serialized definition of a room, exposed through getter methods. It holds localization keys for
 * the name and description, combat and pyre flags, an addressable prefab reference, two sprites,
 * unlock criteria and a required DLC value. The asset key is the Unity object name.
 */
#region Using Directives

using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.AddressableAssets;

#endregion

public class RoomData : GameData, IAssetKey, IAddressableAssetOwner, IHasUnlockCriteria, IDataID, ICheatSearchable
{
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string nameKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string overrideRoomDescriptionKey;

    [SerializeField]
    private bool combatAllowed = true;

    [SerializeField]
    private bool isPyreRoom;

    [SerializeField]
    private AssetReferenceGameObject prefabRef;

    [SerializeField]
    private Sprite roomSelectionIcon;

    [SerializeField]
    private Sprite roomSprite;

    [SerializeField]
    private UnlockCriteria unlockData = new();

    [SerializeField]
    private DLC requiredDLC;

    public string GetAssetKey() => base.name;

    public string GetNameKey() => nameKey;

    public string GetName() => nameKey.Localize();

    public string GetDescriptionKey() => overrideRoomDescriptionKey;
    public string GetDescription() => overrideRoomDescriptionKey.Localize();

    public bool GetIsPyreRoom() => isPyreRoom;

    public bool GetCombatAllowed() => combatAllowed;

    /// <summary>
    /// Only reports whether the addressable asset is already loaded; nothing here starts a load.
    /// </summary>
    public bool IsPrefabLoaded() => prefabRef.Asset != null;

    /// <summary>
    /// Null when the asset is not loaded or is not a GameObject, because of the as cast.
    /// </summary>
    public GameObject GetLoadedPrefab() => prefabRef.Asset as GameObject;

    public Sprite GetRoomSelectionIcon() => roomSelectionIcon;

    public Sprite GetRoomSprite() => roomSprite;

    public UnlockCriteria GetUnlockCriteria() => unlockData;

    public DLC GetRequiredDLC() => requiredDLC;

    public string Cheat_GetNameEnglish() => nameKey.LocalizeEnglish();

    /// <summary>
    /// Appends the prefab reference to the caller's list; a null list is ignored.
    /// </summary>
    public void GetAddressableAssets(List<AssetReference> addressableAssets) => addressableAssets?.Add(prefabRef);
}
