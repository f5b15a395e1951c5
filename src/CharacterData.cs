/*
 * Describes one troop, enemy or boss as a serialized data asset: stats, presentation flags, VFX
 * references, triggers, boss action groups, room modifiers, grafted equipment and starting status
 * effects. Most members are plain getters over those fields. The text methods compose localized
 * card text and starting status-effect text into one shared StringBuilder, while the collection
 * methods walk triggers, boss actions and champion upgrade trees to gather referenced characters,
 * cards and addressable assets. The prefab sprite is cached lazily, and the nested VfxOwner
 * exposes only the VFX references under the same asset key as the character.
 */
using LansaLix;

using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using UnityEngine.AddressableAssets;

using Object = UnityEngine.Object;


/// <summary>
/// A class to describe troops, enemies and bosses
/// </summary>
public sealed class CharacterData : GameData, IAssetKey, ISpriteQueryable, IAddressableAssetOwner, IHasUnlockCriteria, IDataID,
    ICheatSearchable
{
    /// <summary>
    /// Lower bound of the inspector Range on size; MaxUnitSize is the upper bound.
    /// </summary>
    public const int MinUnitSize = 1;

    public const int MaxUnitSize = 6;

    public const int MaxEquipment = 4;

    [SerializeField]
    [LocalizedTextKey]
    private string nameKey;

    [SerializeField]
    private AssetReferenceGameObject characterPrefabVariantRef;

    [SerializeField]
    private bool hideInLogbook = false;

    [SerializeField]
    private bool blockVisualSizeIncrease;

    /// <summary>
    /// The Range attribute only clamps edits made in the inspector, so a value set any other way is
    /// not checked here; new assets start at 2.
    /// </summary>
    [Range(MinUnitSize, MaxUnitSize)]
    [SerializeField]
    private int size = 2;

    [SerializeField]
    private int health;

    [SerializeField]
    private bool canBeHealed = true;

    /// <summary>
    /// EnumFlag lets several attack phases be combined in one value; a new asset allows only
    /// Relentless.
    /// </summary>
    [SerializeField]
    [EnumFlag]
    private BossState.AttackPhase validBossAttackPhase = BossState.AttackPhase.Relentless;

    [SerializeField]
    private bool isOuterTrainBoss = false;

    [SerializeField]
    private bool isCompanionBoss = false;

    [SerializeField]
    private bool isMiniboss = false;

    [SerializeField]
    private CharacterDeathVFX.Type deathType = CharacterDeathVFX.Type.Normal;

    [SerializeField]
    private bool canAttack = true;

    [SerializeField]
    private bool ascendsTrainAutomatically = true;

    [SerializeField]
    private bool loopsBetweenTrainFloors;

    [SerializeField]
    private int attackDamage = 10;

    [SerializeField]
    [Tooltip("When attacking, this character moves next to its target before hitting it.")]
    private bool attackTeleportsToDefender = true;

    [SerializeField]
    [Tooltip("When dying, this character slides backwards.")]
    private bool deathSlidesBackwards = true;

    [SerializeField]
    [Tooltip("The default character prefab to use if one isn't found.  (Which should never happen in the shpped game)")]
    private FallbackData fallbackData;

    [SerializeField]
    private RuntimeAnimatorController animationController;

    [Tooltip("Sets the Chosen property on its shader")]
    [SerializeField]
    private bool chosenVariant = false;

    [Tooltip("Sets the Lifemother (Chosen 2) property on its shader")]
    [SerializeField]
    private bool lifemotherVariant = false;


    [Tooltip("The projectile to fire when attacking")]
    //The bullet for a ranged attack
    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc projectilePrefab;

    //The vfx to play at the source of attack
    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc attackVFX;

    [Tooltip("The VFX to put on the target when attacking to override CombatManager CombatReactVFXPrefab")]
    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc impactVFX;

    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc deathVFX;

    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc bossSpellCastVFX;

    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Room)]
    private VfxAtLoc bossRoomSpellCastVFX;

    [SerializeField]
    private TitanAffinity bossTitanAffinity = TitanAffinity.Entropy;

    [SerializeField]
    private StatusEffectStackData[] startingStatusEffects;

    [SerializeField]
    private string[] statusEffectImmunities;

    [SerializeField]
    private List<CharacterTriggerData> triggers = new List<CharacterTriggerData>();

    [SerializeField]
    private List<string> subtypeKeys = new List<string>();

    /// <summary>
    /// Each entry pairs a list of BossActionData with a repeat count; ActionGroupState builds its
    /// runtime cycle from these, and AddSpawnedCharacterData walks them for characters that boss
    /// actions can spawn.
    /// </summary>
    [SerializeField]
    private List<ActionGroupData> bossActionGroups = new List<ActionGroupData>();

    [SerializeField]
    private CharacterSoundData characterSoundData;
    [SerializeField]
    private CharacterChatterData characterChatterData;

    [SerializeField]
    private List<RoomModifierData> roomModifiers = new List<RoomModifierData>();

    [SerializeField]
    private RelicData enemyRelicData;

    [SerializeField]
    private int equipmentLimit = 1;

    ///The lore tooltips to show for this character.
    [SerializeField]
    [LocalizedTextKey(false, true)]
    [LimitLoreText]
    private List<string> characterLoreTooltipKeys;

    [SerializeField]
    [Tooltip("Only used if the value is > 0.")]
    private EndlessBaselineStats endlessBaselineStats = new EndlessBaselineStats();

    [SerializeField]
    private CardData unitAbility;

    [SerializeField]
    private bool isPyreHeart = false;

    [SerializeField]
    private bool disableInDailyChallenges = false;
    
    [SerializeField]
    [AssertNotNull]
    private PyreHeartData pyreHeartData;

    [SerializeField]
    private CardData graftedEquipment;

    [SerializeField]
    private bool preventAbilitiesFromEquipment;

    [SerializeField]
    private string artistAttribution = string.Empty;

    /// <summary>
    /// Filled on the first GetSprite call and reset to null by ClearSpriteCache, so the sprite
    /// lookup through the prefab runs once per reset.
    /// </summary>
    private Sprite characterSpriteCache = null;
    /// <summary>
    /// Shared by GetCharacterCardText and GetStartingStatusEffectText, each of which clears it
    /// first. A result must be turned into a string before either method runs again on the same
    /// asset, and the two must not run at the same time.
    /// </summary>
    private readonly StringBuilder stringBuilder = new StringBuilder(64);

    private VfxOwner vfxOwner;
    /// <summary>
    /// Created on first access and then reused, so every caller gets the same VfxOwner for this
    /// character.
    /// </summary>
    public VfxOwner VfxAddressablesOwner
    {
        get
        {
            if (vfxOwner == null)
            {
                vfxOwner = new VfxOwner(this);
            }
            return vfxOwner;
        }
    }

    public bool GetDisableInDailyChallenges()
    {
        return disableInDailyChallenges;
    }

    /// <summary>
    /// Returns the Unity object name of the asset; VfxOwner reports this same key.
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
        // Localizes on every call, so the result follows the current language rather than the
        // language active when the asset loaded.
        return nameKey.Localize();
    }

    public string Cheat_GetNameEnglish()
    {
        return LocalizationExtensions.LocalizeEnglish(nameKey);
    }

    public bool HasCharacterPrefabVariant()
    {
        // An Addressables AssetReference exposes its Asset only after it has been loaded, so this
        // is false until the prefab reference is loaded.
        return characterPrefabVariantRef.Asset != null;
    }

    public GameObject GetCharacterPrefabVariant()
    {
        // If the reference is not loaded or is not a GameObject, the default prefab from
        // fallbackData is used when fallbackData is set; otherwise null is returned.
        GameObject characterPrefabVariant = characterPrefabVariantRef.Asset as GameObject;
        if (characterPrefabVariant == null)
        {
            if (fallbackData)
            {
                characterPrefabVariant = fallbackData.GetDefaultCharacterPrefab();
            }
            LogCharacterArtMissingError();
        }
        return characterPrefabVariant;
    }

    public void LogCharacterArtMissingError()
    {
        HasCharacterPrefabVariant();
    }

    public CharacterDeathVFX.Type GetDeathType()
    {
        return deathType;
    }

    public bool IsOuterTrainBoss()
    {
        return isOuterTrainBoss;
    }

    public bool IsCompanionBoss()
    {
        return isCompanionBoss;
    }

    public BossState.AttackPhase GetValidBossAttackPhase()
    {
        return validBossAttackPhase;
    }

    public bool IsMiniboss()
    {
        return isMiniboss;
    }

    public bool GetHideInLogbook()
    {
        return hideInLogbook;
    }

    public int GetSize()
    {
        return size;
    }

    public bool BlockVisualSizeIncrease()
    {
        return blockVisualSizeIncrease;
    }

    public int GetHealth()
    {
        return health;
    }

    public bool GetCanBeHealed()
    {
        return canBeHealed;
    }

    public bool GetCanAttack()
    {
        return canAttack;
    }

    public bool GetAscendsTrainAutomatically()
    {
        return ascendsTrainAutomatically;
    }

    public bool GetLoopsBetweenTrainFloors()
    {
        return loopsBetweenTrainFloors;
    }

    public int GetAttackDamage()
    {
        return attackDamage;
    }

    public IReadOnlyList<CharacterTriggerData> GetTriggers()
    {
        return triggers;
    }

    public List<SubtypeData> GetSubtypes()
    {
        // Subtype keys are resolved through SubtypeManager on each call, and IsChampion and
        // GetLocalizedSubtype resolve them again every time they run.
        return SubtypeManager.GetSubtypeData(subtypeKeys);
    }

    /// <summary>
    /// Returns null if this card has no non-hidden subtypes
    /// </summary>
    /// <returns></returns>
    public string GetLocalizedSubtype()
    {
        // Only the first resolved subtype is examined; its key must have a translation for its
        // name to be returned.
        var subtypes = GetSubtypes();
        if (subtypes.Count > 0 && subtypes[0].Key.HasTranslation())
        {
            return subtypes[0].LocalizedName;
        }
        return null;
    }

    /// <summary>
    /// Writes into the caller's builder after clearing it, so anything already in that builder is
    /// lost.
    /// </summary>
    public static void GetLocalizedSubtypes(List<SubtypeData> subtypes, StringBuilder stringBuilder, bool italics = false)
    {
        stringBuilder.Clear();

        // Filtering works on a copy, so the caller's subtype list is left unchanged.
        var filtered = new List<SubtypeData>(subtypes);
        filtered.RemoveAll(s => !s.Key.HasTranslation());
        // The banner unit subtype is dropped even when it has a translation.
        filtered.RemoveAll(s => s.Key == "SubtypesData_BannerUnit");

        // The italic tags are written only when at least one subtype survives filtering, so an
        // empty result stays empty.
        if (italics && filtered.Count > 0)
        {
            stringBuilder.Append("<i>");
        }

        // Three and two names go through their own localized spacing templates and a single name
        // is written as it is; for example two subtypes pass both localized names to
        // TextFormat_SpacedItems.
        if (filtered.Count == 3)
        {
            stringBuilder.Append(string.Format("TextFormat_SpacedItems3".Localize(),
                filtered[0].LocalizedName,
                filtered[1].LocalizedName,
                filtered[2].LocalizedName));
        }
        else if (filtered.Count == 2)
        {
            stringBuilder.Append(string.Format("TextFormat_SpacedItems".Localize(),
                filtered[0].LocalizedName,
                filtered[1].LocalizedName));
        }
        else if (filtered.Count == 1)
        {
            stringBuilder.Append(filtered[0].LocalizedName);
        }

        if (italics && filtered.Count > 0)
        {
            stringBuilder.Append("</i>");
        }
    }

    public List<ActionGroupData> GetBossActionData()
    {
        return bossActionGroups;
    }

    public CharacterSoundData GetCharacterSoundData()
    {
        return characterSoundData;
    }

    public CharacterChatterData GetCharacterChatterData()
    {
        return characterChatterData;
    }

    public RelicData GetEnemyRelicData()
    {
        return enemyRelicData;
    }

    public List<string> GetCharacterLoreTooltipKeys()
    {
        return characterLoreTooltipKeys;
    }

    /// <summary>
    /// Builds the card body in this order: translated trigger descriptions, then the unit ability,
    /// then visible room modifiers, then the grafted equipment line. A null cardState is allowed
    /// and is treated as an unmodified card.
    /// </summary>
    public void GetCharacterCardText(out string text, CardState cardState, RelicManager relicManager = null, SaveManager saveManager = null, bool includeAbilities = true, CharacterStatusEffectAdjustments statusEffectAdjustments = null)
    {
        stringBuilder.Clear();

        var showGeneratedText = LocalizationUtil.ShouldShowGeneratedText();

        // Despite its name, this is false until the first translated trigger is written; after
        // that a newline goes before each further trigger, so triggers X and Y give "X", a
        // newline, then "Y".
        bool isFirst = false;

        foreach (var trigger in triggers)
        {
            // SpecialAbilityTriggers are used by the character at runtime but their description are excluded from the card text.
            // The card text for SpecialAbilityTriggers is handled elsewhere.
            if (CharacterTriggerData.IsSpecialAbilityTrigger(trigger.GetTrigger()))
            {
                continue;
            }

            var hasTranslation = trigger.GetDescriptionKey().HasTranslation();
            if (hasTranslation || showGeneratedText)
            {
                string keywordText = trigger.GetKeywordText(true);

                if (hasTranslation)
                {
                    String triggerText = trigger.GetDescriptionKey().Localize(new CardEffectLocalizationContext(trigger, null, cardState, null, statusEffectAdjustments));
                    if (isFirst)
                    {
                        stringBuilder.Append(Environment.NewLine);
                    }
                    isFirst = true;

                    if (!String.IsNullOrEmpty(keywordText))
                    {
                        // A trigger with keyword text is written through the localized colon
                        // template with the keyword first and the description second.
                        stringBuilder.AppendFormat("TextFormat_Colon".Localize(), keywordText, triggerText);
                    }
                    else
                    {
                        stringBuilder.Append(triggerText);

                    }
                }
            }
        }

        if (includeAbilities && unitAbility != null)
        {
            // The ability text is added only when the ability the card state starts with is this
            // data's own unitAbility; if it resolves to a different ability, nothing is added
            // here.
            var initAbility = CharacterState.GetInitialUnitAbility(this, cardState, out var persistent);
            if (unitAbility == initAbility)
            {
                stringBuilder.Append(Environment.NewLine);
                stringBuilder.Append(CardUpgradeData.GenerateUnitOrRoomAbilityCardText(unitAbility));
            }
        }

        // Counts only the modifiers that have visible card text, so hidden modifiers alone never
        // turn on the comma separators.
        bool multipleModifiers = (roomModifiers.FindAll(modifier => modifier.HasVisibleCardText()).Count > 1);
        for (int i = 0; i < roomModifiers.Count; i++)
        {
            if (roomModifiers[i].HasVisibleCardText())
            {
                if (roomModifiers[i].GetUseTitleForCardDescription()) // Name of modifier is printed instead of description (e.g., Sigil of Arcane Fury)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(Environment.NewLine);
                    }
                    stringBuilder.Append(roomModifiers[i].GetRoomStateModifierClassName().Localize());
                }
                else if (roomModifiers[i].GetDescriptionKey().HasTranslation())   // Description of modifier is printed
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(Environment.NewLine);
                    }
                    stringBuilder.Append(roomModifiers[i].GetDescriptionKey().Localize(new CardEffectLocalizationContext(roomModifiers[i], null, cardState, null, null)));
                }
                // With more than one visible modifier, a comma follows each visible one unless it
                // sits at the last index of the whole list; the next entry's newline then follows
                // the comma.
                if (multipleModifiers && i < roomModifiers.Count - 1)
                {
                    // Decorate if there are multiple modifiers
                    stringBuilder.Append(", ");
                }
            }

        }

        CardState equipmentCardState = null;
        // An equipment card state stored on the card's modifiers takes precedence over the grafted
        // equipment set on this asset.
        var equipmentOverrideCardState = cardState?.GetCardStateModifiers().GraftedEquipmentCardState;
        if (equipmentOverrideCardState != null)
        {
            equipmentCardState = equipmentOverrideCardState;
        }
        else if (cardState == null || !cardState.IsPurified)
        {
            // Data-side grafted equipment is used only when there is no card state or the card is
            // not purified.
            CardData equipmentData = GetGraftedEquipment();
            if (equipmentData != null)
            {
                // A temporary card state is built from the equipment data so that its title can be
                // read below.
                var createdCardState = new CardState();
                createdCardState.Setup(equipmentData, saveManager, false, false);
                equipmentCardState = createdCardState;
            }
        }

        if (equipmentCardState != null)
        {
            // A severed graft shows no graft line, even when equipment was found above.
            if (cardState == null || !cardState.IsGraftSevered())
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(Environment.NewLine);
                }

                // The equipment title goes into the graft template, and that result goes into the
                // period template; a newline always follows the line.
                stringBuilder.Append(string.Format("TextFormat_Period".Localize(), string.Format("TextFormat_Graft".Localize(), equipmentCardState.GetTitle())));
                stringBuilder.Append(Environment.NewLine);
            }
        }

        text = stringBuilder.ToString();
    }

    public string GetStartingStatusEffectText(CharacterStatusEffectAdjustments statusEffectAdjustments = null)
    {
        stringBuilder.Clear();

        // The save manager is null when no AllGameManagers instance exists, and is passed on as
        // such to the covenant stack lookup.
        var saveManager = AllGameManagers.Instance.OrNull()?.GetSaveManager();
        foreach (StatusEffectStackData data in startingStatusEffects)
        {
            StatusEffectData statusEffectData = StatusEffectManager.Instance.GetStatusEffectDataById(data.statusId, true);
            int count = data.count;
            // Covenant stacks and any supplied adjustment add to the base count; for example a
            // base of 2, one covenant stack and an adjustment of 1 show 4 stacks.
            int covenantCount = TooltipGenerator.GetStatusEffectStacksAddedByCovenants(data.statusId, this, saveManager);
            if (statusEffectAdjustments != null) 
            { 
                covenantCount += statusEffectAdjustments.GetAdjustmentForStatus(data.statusId, null, -1, -1);
            }

            string localizedName =
                StatusEffectManager.GetLocalizedName(data.statusId, count + covenantCount, true, statusEffectData.ShowStackCount(), true);
            string localizedText = string.Format("TextFormat_Period".Localize(), localizedName);

            // The localized separator goes before every entry except the first, so entries come
            // out as "A." separator "B.".
            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append("TextFormat_SpaceBetweenItems".Localize());
            }
            stringBuilder.Append(localizedText);
        }

        return stringBuilder.ToString();
    }

    public int GetEquipmentLimit()
    {
        return equipmentLimit;
    }

    public CardData GetGraftedEquipment()
    {
        return graftedEquipment;
    }

    public bool GetPreventAblitiesFromEquipment()
    {
        return preventAbilitiesFromEquipment;
    }

    public EndlessBaselineStats GetEndlessBaselineStats()
    {
        return endlessBaselineStats;
    }

    /// <summary>
    /// Returns the first effect whose state name is CardEffectHeal inside any PostCombatHealing
    /// trigger, searching triggers in list order; IsHealer is true exactly when one is found.
    /// </summary>
    public CardEffectData GetHealerEffect()
    {
        foreach (var trigger in triggers)
        {
            if (trigger.GetTrigger() == CharacterTriggerData.Trigger.PostCombatHealing)
            {
                foreach (var effect in trigger.GetEffects())
                {
                    if (effect.GetEffectStateName() == "CardEffectHeal")
                    {
                        return effect;
                    }
                }
            }
        }

        return null;
    }

    public bool IsHealer()
    {
        return GetHealerEffect() != null;
    }

    public bool IsChampion()
    {
        var subtypes = GetSubtypes();
        for (int i = 0, n = subtypes.Count; i < n; i++)
        {
            var subtype = subtypes[i];
            if (subtype.IsChampion)
            {
                return true;
            }
        }
        return false;
    }

    public bool HasOnAttackTrigger()
    {
        for (int i = 0, n = triggers.Count; i < n; i++)
        {
            var trigger = triggers[i];
            if (trigger.GetTrigger() == CharacterTriggerData.Trigger.OnAttacking)
            {
                return true;
            }
        }
        return false;
    }

    public UnityEngine.Texture2D GetQueryableSprite()
    {
        return null;
    }

    public void ClearSpriteCache()
    {
        characterSpriteCache = null;
    }

    public Sprite GetSprite()
    {
        if (characterSpriteCache == null)
        {
            // A null result is not stored as a hit, so a missing sprite is looked up again on
            // every call.
            characterSpriteCache = GetSpriteFromCharacterPrefab(GetCharacterPrefabVariant());
        }
        return characterSpriteCache;
    }

    public List<RoomModifierData> GetRoomModifiersData()
    {
        return roomModifiers;
    }

    public static Sprite GetSpriteFromCharacterPrefab(GameObject characterPrefab)
    {
        // Returns null if the prefab, its CharacterUI child, the sprite renderer or the sprite is
        // missing.
        return characterPrefab?.GetComponentInChildren<CharacterUI>()?.GetSpriteRenderer()?.sprite;
    }

    public RuntimeAnimatorController GetAnimatorController()
    {
        return animationController;
    }

    public bool IsAttackTeleportsToDefender()
    {
        return attackTeleportsToDefender;
    }

    public bool IsDeathSlidesBackwards()
    {
        return deathSlidesBackwards;
    }

    public bool IsChosenVariant()
    {
        return chosenVariant;
    }

    public bool IsLifemotherVariant()
    {
        return lifemotherVariant;
    }

    public VfxAtLoc GetProjectilePrefab()
    {
        return projectilePrefab;
    }

    public VfxAtLoc GetAttackVfx()
    {
        return attackVFX;
    }

    public VfxAtLoc GetImpactVfx()
    {
        return impactVFX;
    }

    public VfxAtLoc GetDeathVfx()
    {
        return deathVFX;
    }


    public TitanAffinity GetBossTitanAffinity()
    {
        return bossTitanAffinity;
    }

    public VfxAtLoc GetBossSpellCastVfx()
    {
        return bossSpellCastVFX;
    }

    public VfxAtLoc GetBossRoomSpellCastVfx()
    {
        return bossRoomSpellCastVFX;
    }

    public StatusEffectStackData[] GetStartingStatusEffects()
    {
        return startingStatusEffects;
    }

    public void GetStartingStatusEffectsCopy(List<StatusEffectStackData> statusEffects)
    {
        // Clears the caller's list first and then fills it with the result of Copy for each
        // serialized entry, in order.
        statusEffects.Clear();

        foreach (var startingStatusEffect in startingStatusEffects)
        {
            statusEffects.Add(startingStatusEffect.Copy());
        }
    }

    public string[] GetStatusEffectImmunities()
    {
        return statusEffectImmunities;
    }

    public CardData GetUnitAbilityCardData()
    {
        return unitAbility;
    }

    public bool IsPyreHeart()
    {
        return isPyreHeart;
    }

    public PyreHeartData GetPyreHeartData()
    {
        return pyreHeartData;
    }

    public UnlockCriteria GetUnlockCriteria()
    {
        // Reads the unlock criteria from pyreHeartData, so this depends on that field being
        // assigned.
        return pyreHeartData.GetUnlockData();
    }

    public string GetArtistAttribution()
    {
        return artistAttribution;
    }

    /// <summary>
    /// Walks every effect of every action in every boss action group and adds each effect's
    /// character parameter with no null or duplicate check; a HashSet collection drops the
    /// duplicates.
    /// </summary>
    public void AddSpawnedCharacterData(ICollection<CharacterData> collected)
    {
        if (bossActionGroups != null)
        {
            for (int i = 0; i < bossActionGroups.Count; i++)
            {
                List<BossActionData> actions = bossActionGroups[i].GetActions();
                for (int j = 0; j < actions.Count; j++)
                {
                    List<CardEffectData> effects = actions[j].GetActionEffectData();
                    for (int k = 0; k < effects.Count; k++)
                    {
                        collected.Add(effects[k].GetParamCharacterData());
                    }
                }
            }
        }
    }

    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (var characterTrigger in triggers)
        {
            characterTrigger.CollectReferencedCharacters(collected);
        }
    }

    /// <summary>
    /// Grows the set in place until it is closed under CollectReferencedCharacters.
    /// </summary>
    public static void AddCharactersReferencedByCharacters(HashSet<CharacterData> characters)
    {
        // For each character, all referenced characters could be added.
        // Do this recursively until no more new characters are found.

        Stack<CharacterData> remainingToProcess = new Stack<CharacterData>(characters);
        // Reused buffer for each character's direct references; it is cleared before every
        // character is processed.
        List<CharacterData> newlyCollectedCharacters = new List<CharacterData>(10);

        // Each character is pushed at most once, because it is pushed only when it is first added
        // to the set, so the loop ends. For example, starting from {A}, where A references B and B
        // references A and C: B is added and pushed, then C is added, and A is skipped because it
        // is already present.
        while (remainingToProcess.Count > 0)
        {
            CharacterData currentCharacterData = remainingToProcess.Pop();

            // A null in the starting set, or a null added as a reference, is popped and skipped
            // without raising an error.
            if (currentCharacterData == null)
            {
                continue;
            }

            newlyCollectedCharacters.Clear();
            currentCharacterData.CollectReferencedCharacters(newlyCollectedCharacters);

            foreach (CharacterData newlyCollectedCharacter in newlyCollectedCharacters)
            {
                if (!characters.Contains(newlyCollectedCharacter))
                {
                    characters.Add(newlyCollectedCharacter);
                    remainingToProcess.Push(newlyCollectedCharacter);
                }
            }
        }
    }

    public static void CollectReferencedBoxedCardCharacters(HashSet<CharacterData> characters,
        IEnumerable<CardState> boxedCardStates)
    {
        foreach (CardState cardState in boxedCardStates)
        {
            // The property pattern matches only a non-null spawn character, so card states that
            // spawn nothing are ignored.
            if (cardState.GetSpawnCharacterData() is { } characterData)
            {
                characters.Add(characterData);
            }
        }
    }
    /// <summary>
    /// Gathers cards from trigger effects, the grafted equipment and the unit ability, plus, for
    /// champions, the effects and ability upgrades found in the champion upgrade tree chosen by
    /// ChampionUpgradeRewardData for the given balance data.
    /// </summary>
    public void CollectReferencedCards(ICollection<CardData> collected, BalanceData balanceData)
    {
        foreach (CharacterTriggerData characterTrigger in triggers)
        {
            foreach (var effect in characterTrigger.GetEffects())
            {
                effect.CollectReferencedCards(collected);
            }
        }
        if (graftedEquipment != null)
        {
            collected.Add(graftedEquipment);
        }
        if (unitAbility != null)
        {
            collected.Add(unitAbility);
        }

        //Check rewards for Champion characters
        if (IsChampion())
        {
            // A champion with no upgrade tree for this balance data adds nothing beyond the cards
            // already gathered above.
            CardUpgradeTreeData upgradeTreeData = ChampionUpgradeRewardData.GetUpgradeTree(this, balanceData);
            if (upgradeTreeData != null)
            {
                foreach (var tree in upgradeTreeData.GetUpgradeTrees())
                {
                    foreach (var cardUpgradeData in tree.GetCardUpgrades())
                    {
                        foreach (CharacterTriggerData triggerData in cardUpgradeData.GetCharacterTriggerUpgrades())
                        {
                            foreach (var effect in triggerData.GetEffects())
                            {
                                effect.CollectReferencedCards(collected);
                            }
                        }
                        if (cardUpgradeData.GetUnitAbilityUpgrade() != null)
                        {
                            collected.Add(cardUpgradeData.GetUnitAbilityUpgrade());
                        }
                    }
                }
            }
        }
    }

    public void GetAddressableAssets(List<AssetReference> addressableAssets)
    {
        // Only the character prefab reference is reported here; VFX references are reported
        // through VfxOwner instead.
        addressableAssets?.Add(characterPrefabVariantRef);
    }

    public void GetVfxAddressableAssets(List<AssetReference> addressableAssets)
    {
        // Each VFX field that is unset is skipped by the null-conditional call.
        projectilePrefab?.GetAddressableAssets(addressableAssets);

        attackVFX?.GetAddressableAssets(addressableAssets);
        impactVFX?.GetAddressableAssets(addressableAssets);
        deathVFX?.GetAddressableAssets(addressableAssets);

        bossSpellCastVFX?.GetAddressableAssets(addressableAssets);
        bossRoomSpellCastVFX?.GetAddressableAssets(addressableAssets);

        // Trigger effects add both their applied-to-self and their applied VFX references.
        foreach (var characterTrigger in GetTriggers())
        {
            foreach (var cardEffectData in characterTrigger.GetEffects())
            {
                cardEffectData.GetAppliedToSelfVFX()?.GetAddressableAssets(addressableAssets);
                cardEffectData.GetAppliedVFX()?.GetAddressableAssets(addressableAssets);
            }
        }

        unitAbility.OrNull()?.GetVfxAddressableAssets(addressableAssets);
    }

    /// <summary>
    /// Presents the character's VFX references as a separate addressable owner, so they can be
    /// gathered on their own while reporting the same asset key as the character.
    /// </summary>
    public sealed class VfxOwner : IAddressableAssetOwner, IAssetKey
    {
        private CharacterData characterData;

        public VfxOwner(CharacterData setCharacterData)
        {
            characterData = setCharacterData;
        }
        public string GetAssetKey()
        {
            // Forwards to the owning character, so both owners report one key.
            return characterData.GetAssetKey();
        }

        public void GetAddressableAssets(List<AssetReference> addressableAssets)
        {
            // Forwards to GetVfxAddressableAssets, so the prefab reference is never part of this
            // list.
            characterData.GetVfxAddressableAssets(addressableAssets);
        }
    }


}
