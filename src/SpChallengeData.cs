/*
 * Asset that describes a challenge setup: name and description keys, an icon, a list of mutators,
 * main and allied clans with a champion index for each, a pyre heart character and a covenant
 * level. Every value is read through a getter and none can be set at runtime.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix;

public sealed class SpChallengeData : GameData, IAssetKey, ISpriteQueryable, ICheatSearchable
{
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string nameKey = string.Empty;
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string descriptionKey = string.Empty;
    [SerializeField]
    private Sprite icon;
    [SerializeField]
    private List<MutatorData> mutators = new List<MutatorData>();

    [SerializeField]
    private ClassData mainClan;
    [SerializeField]
    private ClassData alliedClan;
    [SerializeField]
    private int mainChampionIndex;
    [SerializeField]
    private int alliedChampionIndex;
    [SerializeField]
    private CharacterData pyreHeartCharacterData;

    [SerializeField]
    private int covenantLevel;

    public string GetAssetKey()
    {
        // The asset key is the Unity object's name, so renaming the asset changes the key.
        return base.name;
    }

    public string GetNameKey()
    {
        return this.nameKey;
    }

    public string Cheat_GetNameEnglish()
    {
        // The English localization of the name is used for cheat search.
        return this.nameKey.LocalizeEnglish(true, null);
    }

    public string GetDescriptionKey()
    {
        return this.descriptionKey;
    }

    public Sprite GetIcon()
    {
        return this.icon;
    }

    public ClassData GetMainClan()
    {
        return this.mainClan;
    }

    public int GetMainChampionIndex()
    {
        return this.mainChampionIndex;
    }

    public ClassData GetAlliedClan()
    {
        return this.alliedClan;
    }

    public int GetAlliedChampionIndex()
    {
        return this.alliedChampionIndex;
    }

    public CharacterData GetPyreHeartCharacterData()
    {
        return this.pyreHeartCharacterData;
    }

    public IReadOnlyList<MutatorData> GetMutators()
    {
        return this.mutators;
    }

    public int GetCovenantLevel()
    {
        return this.covenantLevel;
    }

    public Texture2D GetQueryableSprite()
    {
        // The icon must be assigned, or this throws. For a sprite packed into an atlas,
        // Sprite.texture returns the whole atlas texture, not just the sprite's area.
        return this.GetIcon().texture;
    }
}
