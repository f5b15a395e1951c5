using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// A VFX prefab and where it plays: the prefab is loaded through the asset loading manager, with
/// an optional second prefab for units facing right.
/// </summary>
[Serializable]
public sealed class VfxAtLoc
{
    /// <summary>
    /// What a location is on: a character or a room, at a fixed anchor (Absolute) or at bones of
    /// the character's skeleton (Bone).
    /// </summary>
    [Flags]
    public enum LocAttr
    {
        Character = 1 << 0,
        Room = 1 << 1,
        Absolute = 1 << 2,
        Bone = 1 << 3,
        All = Character | Room | Absolute | Bone
    }

    public enum Location
    {
        None,
        CharacterCenter,
        CharacterBottom,
        CharacterTop,
        CharacterFloor,
        CharacterSideFwdCenter,
        CharacterSideFwdBottom,
        CharacterSideBackCenter,
        CharacterSideBackBottom,
        BoneStatusEffectSlot1,
        RoomCenter
    }

    /// <summary>
    /// Forward-facing VFX are mirrored for units that face left.
    /// </summary>
    public enum Facing
    {
        Forward
    }

    public sealed class Info
    {
        public readonly LocAttr attributes;

        /// <summary>
        /// For Bone locations, the prefix of the skeleton bones that the VFX follows.
        /// </summary>
        public readonly string bonePrefix;

        public Info(LocAttr attributes, string bonePrefix = null)
        {
            this.attributes = attributes;
            this.bonePrefix = bonePrefix;
        }
    }

    private static readonly Dictionary<Location, Info> infos = new Dictionary<Location, Info>
    {
        { Location.CharacterCenter, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.CharacterBottom, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.CharacterTop, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.CharacterFloor, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.CharacterSideFwdCenter, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.CharacterSideFwdBottom, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.CharacterSideBackCenter, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.CharacterSideBackBottom, new Info(LocAttr.Character | LocAttr.Absolute) },
        { Location.BoneStatusEffectSlot1, new Info(LocAttr.Character | LocAttr.Bone, "StatusEffectSlot1") },
        { Location.RoomCenter, new Info(LocAttr.Room | LocAttr.Absolute) }
    };

    [SerializeField]
    private AssetReferenceGameObject vfxLeft;

    [SerializeField]
    private AssetReferenceGameObject vfxRight;

    [SerializeField]
    private Location spawnLocation = Location.CharacterCenter;

    [SerializeField]
    private Facing facing;

    public VfxAtLoc()
    {
    }

    /// <summary>
    /// The same VFX at another location.
    /// </summary>
    public VfxAtLoc(VfxAtLoc other, Location location)
    {
        vfxLeft = other.vfxLeft;
        vfxRight = other.vfxRight;
        facing = other.facing;
        spawnLocation = location;
    }

    /// <summary>
    /// Null for None and any location without attributes.
    /// </summary>
    public static Info GetInfo(Location location)
    {
        return infos.TryGetValue(location, out Info info) ? info : null;
    }

    public Location GetSpawnLocation() => spawnLocation;

    public Facing GetFacing() => facing;

    public bool IsEmpty() => !IsSet(vfxLeft) && !IsSet(vfxRight);

    public GameObject GetVfxPrefabLeft() => vfxLeft?.Asset as GameObject;

    /// <summary>
    /// The one prefab of a VFX that has no right-facing variant.
    /// </summary>
    public GameObject GetVfxPrefabSingle() => GetVfxPrefabLeft();

    /// <summary>
    /// The right-facing prefab for a positive facing when there is one, else the left one.
    /// </summary>
    public GameObject GetVfxPrefab(float characterFacing)
    {
        if (characterFacing > 0f && IsSet(vfxRight))
        {
            return vfxRight.Asset as GameObject;
        }
        return GetVfxPrefabLeft();
    }

    public void GetAddressableAssets(List<AssetReference> addressableAssets)
    {
        if (IsSet(vfxLeft))
        {
            addressableAssets.Add(vfxLeft);
        }
        if (IsSet(vfxRight))
        {
            addressableAssets.Add(vfxRight);
        }
    }

    private static bool IsSet(AssetReference assetReference)
    {
        return assetReference != null && assetReference.RuntimeKey.isValid;
    }
}

public static class VfxAtLocLocationExtensions
{
    /// <summary>
    /// Whether the location has every one of the given attributes.
    /// </summary>
    public static bool HasAttributes(this VfxAtLoc.Location location, VfxAtLoc.LocAttr attributes)
    {
        VfxAtLoc.Info info = VfxAtLoc.GetInfo(location);
        return info != null && (info.attributes & attributes) == attributes;
    }
}
