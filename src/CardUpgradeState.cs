/*
 * Holds one upgrade's state on a card: numeric stat bonuses, status-effect stacks, and references
 * to traits, triggers, abilities and room modifiers. A state is filled from upgrade data with
 * Setup, or copied from another state with the Setup overload or CopyValues. After a load, the
 * serialized fields (id, stats, status effects, trait records) already hold saved values, and
 * LoadFromFile looks the data up by id to restore the rest. ScaleValues multiplies the numbers.
 * MergePreviousUpgrade reconciles this state with an earlier one on the same card, so that each
 * paired stat keeps its value on only one side. The list getters return the live lists, so callers
 * that edit them edit this state.
 */
using System;
using System.Collections.Generic;

using JetBrains.Annotations;
using UnityEngine;

using LansaLix;
using LansaLix.Logging;

[Serializable]
public sealed class CardUpgradeState : IFromFileLoadable
{
    /// <summary>
    /// Fields marked SerializeField are what a save keeps; the unmarked ones are references and
    /// flags that LoadFromFile restores from the upgrade data found by cardUpgradeDataId.
    /// </summary>
    [SerializeField] private int attackDamage = 0;
    [SerializeField] private int additionalHP = 0;
    [SerializeField] private int additionalUnhealedHP = 0;
    [SerializeField] private int costReduction = 0;
    [SerializeField] private int xCostReduction = 0;
    [SerializeField] private int additionalHeal = 0;
    [SerializeField] private int additionalSize = 0;
    [SerializeField] private bool restrictSizeToRoomCapacity = false;
    [SerializeField] private int additionalEquipmentLimit = 0;
    [SerializeField] private int additionalUpgradeSlotCount = 0;
    [SerializeField] private bool useUpgradeHighlightTextTags = false;
    [SerializeField] private bool showUpgradeDescriptionOnCards = false;
    [SerializeField] private bool avoidClobberingExistingTraits = false;

    /// <summary>
    /// Not serialized, so it does not survive a save and load. ClearRuntimeData resets it, while
    /// the copy Setup, CopyValues, ScaleValues and MergePreviousUpgrade carry or change it like the
    /// other stats.
    /// </summary>
    private int attackDamageBuff = 0;

    private string assetName = string.Empty;
    private string upgradeTitleKey = string.Empty;
    private string upgradeDescriptionKey  = string.Empty;
    private string upgradeNotificationKey = string.Empty;

    /// <summary>
    /// Key that LoadFromFile uses to find the CardUpgradeData again; it is empty after the
    /// parameterless Setup, and an id that is not found makes LoadFromFile fail.
    /// </summary>
    [SerializeField] private string cardUpgradeDataId = string.Empty;
    [SerializeField] private List<StatusEffectStackData> statusEffectUpgrades = new List<StatusEffectStackData>();
    /// <summary>
    /// Names of trait states this upgrade has already modified; SetTraitModified keeps it free of
    /// duplicates, and it is saved with the other serialized fields.
    /// </summary>
    [SerializeField] private List<string> traitsModified = new List<string>();
    /// <summary>
    /// Set only by the data and copy Setup overloads and not serialized, so after a load it comes
    /// back through LoadFromFile.
    /// </summary>
    private CardUpgradeData sourceCardUpgradeData;

    private CardData unitAbilityUpgrade;
    private CardData roomAbilityUpgrade;
    /// <summary>
    /// When set, MergePreviousUpgrade leaves the earlier upgrade's unit ability in place instead of
    /// clearing it.
    /// </summary>
    private bool doNotReplaceExistingUnitAbility;

    private List<CardTraitData> traitDataUpgrades = new List<CardTraitData>();
    private List<string> removeTraitUpgrades = new List<string>();
    private List<CharacterTriggerData> triggerUpgrades = new List<CharacterTriggerData>();
    private List<CardTriggerEffectData> cardTriggerUpgrades = new List<CardTriggerEffectData>();
    private List<RoomModifierData> roomModifierUpgrades = new List<RoomModifierData>();
    private List<CardUpgradeMaskData> filters = new List<CardUpgradeMaskData>();
    private List<CardUpgradeData> upgradesToRemove = new List<CardUpgradeData>();
    private Sprite upgradeIcon;
    private bool isRegionRunUpgrade;
    private bool hideUpgradeIconOnCard = false;
    private bool isUnique;
    private bool isFromHiddenTrigger;

    bool excludeFromClones = false;
    bool skipDefaultStatusEffectNotifs = false;

    bool removeOnDiscard = false;

    // getters
    public bool IsFromHiddenTrigger => isFromHiddenTrigger;
    /// <summary>
    /// Changing the id alone does not change any other field; LoadFromFile is what reads it to
    /// fetch matching data.
    /// </summary>
    public string GetCardUpgradeDataId() { return cardUpgradeDataId; }
    public void SetCardUpgradeDataId( string setId ) { cardUpgradeDataId = setId; }

    public CardUpgradeData GetSourceCardUpgradeData() { return sourceCardUpgradeData; }

    // construction / setup
    public void Setup()
    {
        // flush fields
        {
            // Returns the state to empty defaults. Lists are cleared in place rather than
            // replaced, so any list a caller got earlier from a getter is emptied as well.
            assetName                = string.Empty;
            cardUpgradeDataId        = string.Empty;
            upgradeTitleKey          = string.Empty;
            upgradeDescriptionKey    = string.Empty;
            upgradeNotificationKey   = string.Empty;
            useUpgradeHighlightTextTags = true;

            sourceCardUpgradeData    = null;
            attackDamage             = 0;
            attackDamageBuff         = 0;
            additionalHP             = 0;
            additionalUnhealedHP    = 0;
            costReduction            = 0;
            xCostReduction           = 0;
            additionalHeal           = 0;
            additionalSize           = 0;
            restrictSizeToRoomCapacity   = false;
            additionalEquipmentLimit = 0;

            additionalUpgradeSlotCount = 0;

            unitAbilityUpgrade             = null;
            roomAbilityUpgrade             = null;
            doNotReplaceExistingUnitAbility= false;

            statusEffectUpgrades.Clear();
            traitDataUpgrades.Clear();
            removeTraitUpgrades.Clear();

            triggerUpgrades.Clear();
            cardTriggerUpgrades.Clear();
            roomModifierUpgrades.Clear();

            filters.Clear();
            upgradesToRemove.Clear();

            excludeFromClones = false;
            skipDefaultStatusEffectNotifs = false;
            removeOnDiscard = false;

            isFromHiddenTrigger = false;

            avoidClobberingExistingTraits = false;
            traitsModified.Clear();
        }
    }

    /// <summary>
    /// Fills the state from upgrade data. With skipPersistentData set, the serialized fields (id,
    /// stats, status effects, trait records) stay as they are, which is how LoadFromFile keeps
    /// saved values while restoring the rest.
    /// </summary>
    public void Setup( CardUpgradeData upgradeData, bool skipPersistentData = false, bool setIsFromHiddenTrigger = false)
    {
        // A null argument is only logged; the state keeps whatever it held before.
        if ( upgradeData == null )
        {
            Log.Info( LogGroups.Gameplay, "[CardUpgradeState] Setup(): Expected valid 'upgradeData' param" );
            return;
        }

        // Text keys, display flags, the source data and the hidden-trigger flag are taken even
        // when skipPersistentData is set.
        assetName     = upgradeData.GetAssetKey();
        upgradeTitleKey        = upgradeData.GetUpgradeTitleKey();
        upgradeDescriptionKey  = upgradeData.GetUpgradeDescriptionKey();
        upgradeNotificationKey = upgradeData.GetUpgradeNotificationKey();
        useUpgradeHighlightTextTags = upgradeData.GetUseUpgradeHighlightTextTags();
        showUpgradeDescriptionOnCards = upgradeData.GetShowUpgradeDescriptionOnCards();

        isFromHiddenTrigger = setIsFromHiddenTrigger;

        sourceCardUpgradeData = upgradeData;

        if ( !skipPersistentData )
        {
            cardUpgradeDataId    = upgradeData.GetID();
            attackDamage         = upgradeData.GetBonusDamage();
            additionalHP         = upgradeData.GetBonusHP();
            additionalUnhealedHP = upgradeData.GetUnhealedBonusHP();
            costReduction        = upgradeData.GetCostReduction();
            xCostReduction       = upgradeData.GetXCostReduction();
            additionalHeal       = upgradeData.GetBonusHeal();
            additionalSize       = upgradeData.GetBonusSize();
            restrictSizeToRoomCapacity = upgradeData.GetRestrictSizeToRoomCapacity();

            additionalEquipmentLimit   = upgradeData.GetBonusEquipment();
            additionalUpgradeSlotCount = upgradeData.GetBonusUpgradeSlotCount();

            // Each stack entry is copied, so ScaleValues or stack changes on this state do not
            // alter the entries held by upgradeData.
            statusEffectUpgrades = CopyStatusEffectUpgrades( upgradeData.GetStatusEffectUpgrades() );

            // A fresh upgrade starts with no record of modified traits and with clobbering
            // allowed.
            avoidClobberingExistingTraits = false;
            traitsModified.Clear();
        }
        // Ability references are not serialized, so they are taken from the data whether or not
        // persistent data is skipped.
        unitAbilityUpgrade = upgradeData.GetUnitAbilityUpgrade();
        roomAbilityUpgrade = upgradeData.GetRoomAbilityUpgrade();

        doNotReplaceExistingUnitAbility = upgradeData.GetDoNotReplaceExistingUnitAbility();

        // Each list is rebuilt as a new list, so adding to or removing from it here, as MergeList
        // does, leaves the data's own lists unchanged.
        traitDataUpgrades         = new List<CardTraitData>( upgradeData.GetTraitDataUpgrades() );
        removeTraitUpgrades       = new List<string>( upgradeData.GetRemoveTraitUpgrades() );
        triggerUpgrades           = new List<CharacterTriggerData>( upgradeData.GetCharacterTriggerUpgrades() );
        cardTriggerUpgrades       = new List<CardTriggerEffectData>( upgradeData.GetCardTriggerUpgrades() );
        roomModifierUpgrades      = new List<RoomModifierData>( upgradeData.GetRoomModifierUpgrades() );
        upgradesToRemove          = new List<CardUpgradeData>( upgradeData.GetUpgradesToRemove() );
        filters                      = new List<CardUpgradeMaskData>( upgradeData.GetFilters() );
        upgradeIcon               = upgradeData.GetUpgradeIcon();
        isRegionRunUpgrade        = upgradeData.GetIsRegionRunUpgrade();

        hideUpgradeIconOnCard     = upgradeData.GetHideUpgradeIconOnCard();

        isUnique                  = upgradeData.IsUnique();

        excludeFromClones         = upgradeData.GetExcludeFromClones();
        skipDefaultStatusEffectNotifs = upgradeData.GetSkipDefaultStatusEffectNotif();

        // A state built from data never starts as remove-on-discard; only SetRemoveOnDiscard or
        // the copy Setup turns it on.
        removeOnDiscard           = false;
    }

    /// <summary>
    /// Meant to run after deserialization, when only the serialized fields hold values.
    /// </summary>
    public bool LoadFromFile( AllGameData allGameData, SaveManager saveManager)
    {
        CardUpgradeData upgradeData = allGameData.FindCardUpgradeData( cardUpgradeDataId );
        if ( upgradeData == null )
        {
            // Logged as Info in production builds and as a Warning otherwise.
            Log.LogAType(
                CoreUtil.IsProductionBuild() ? LansaLix.Logging.LogType.Info : LansaLix.Logging.LogType.Warning,
                LogGroups.Save,
                $"Failed to find card upgrade data while loading save file. CardUpgradeData ID: [DDI] { cardUpgradeDataId }"
            );
            // On failure no field is changed and false is returned.
            return false;
        }

        // skipPersistentData is true, so the saved stats, status effects and trait records are
        // kept and only the unserialized fields come from the data.
        Setup( upgradeData, true );

        return true;
    }

    /// <summary>
    /// Copies the other state's identity, text keys, stats, references and flags into this one.
    /// </summary>
    public void Setup( CardUpgradeState upgradeState  )
    {
        assetName = upgradeState.GetAssetName();
        cardUpgradeDataId = upgradeState.GetCardUpgradeDataId();
        sourceCardUpgradeData = upgradeState.GetSourceCardUpgradeData();

        upgradeTitleKey = upgradeState.GetUpgradeTitleKey();
        upgradeDescriptionKey = upgradeState.GetUpgradeDescriptionKey();
        upgradeNotificationKey = upgradeState.GetUpgradeNotificationKey();
        useUpgradeHighlightTextTags = upgradeState.GetUseUpgradeHighlightTextTags();
        showUpgradeDescriptionOnCards = upgradeState.GetShowUpgradeDescriptionOnCards();

        attackDamage = upgradeState.GetAttackDamage();
        attackDamageBuff = upgradeState.GetAttackDamageBuff();
        additionalHP = upgradeState.GetAdditionalHP();
        additionalUnhealedHP = upgradeState.GetAdditionalUnhealedHP();
        costReduction = upgradeState.GetCostReduction();
        xCostReduction = upgradeState.GetXCostReduction();
        additionalHeal = upgradeState.GetAdditionalHeal();
        additionalSize = upgradeState.GetAdditionalSize();
        restrictSizeToRoomCapacity = upgradeState.GetRestrictSizeToRoomCapacity();
        additionalEquipmentLimit = upgradeState.GetAdditionalEquipmentLimit();

        additionalUpgradeSlotCount = upgradeState.GetAdditionalUpgradeSlotCount();

        unitAbilityUpgrade = upgradeState.GetUnitAbilityUpgrade();
        roomAbilityUpgrade = upgradeState.GetRoomAbilityUpgrade();
        doNotReplaceExistingUnitAbility = upgradeState.GetDoNotReplaceExistingUnitAbility();

        // Status entries are copied one by one and the other lists are new lists, so later merges
        // or stack changes on either state leave the other's lists alone.
        statusEffectUpgrades    = CopyStatusEffectUpgrades( upgradeState.GetStatusEffectUpgrades() );

        traitDataUpgrades = new List<CardTraitData>(upgradeState.GetTraitDataUpgrades());
        removeTraitUpgrades = new List<string>(upgradeState.GetRemoveTraitUpgrades());
        triggerUpgrades         = new List<CharacterTriggerData>( upgradeState.GetTriggerUpgrades() );
        cardTriggerUpgrades     = new List<CardTriggerEffectData>( upgradeState.GetCardTriggerUpgrades() );
        upgradesToRemove        = new List<CardUpgradeData>( upgradeState.GetUpgradesToRemove() );
        roomModifierUpgrades    = new List<RoomModifierData>( upgradeState.GetRoomModifierUpgrades() );
        filters                    = new List<CardUpgradeMaskData>( upgradeState.GetFilters() );
        upgradeIcon             = upgradeState.GetUpgradeIcon();
        isRegionRunUpgrade      = upgradeState.GetIsRegionRunUpgrade();
        hideUpgradeIconOnCard      = upgradeState.GetHideUpgradeIconOnCard();

        isUnique                = upgradeState.IsUnique();

        excludeFromClones       = upgradeState.GetExcludeFromClones();
        skipDefaultStatusEffectNotifs = upgradeState.GetSkipDefaultStatusEffectNotifs();

        // removeOnDiscard and traitsModified are read straight from the other instance's private
        // fields, which C# allows within the same class; traitsModified gets its own list.
        removeOnDiscard         = upgradeState.removeOnDiscard;

        avoidClobberingExistingTraits = upgradeState.GetAvoidClobberingExistingTraits();
        traitsModified = new List<string>( upgradeState.traitsModified );
    }

    // only copy upgradable data (attack, health, cost, heal, size, equipment limit, status effects)
    public void CopyValues( CardUpgradeState upgradeState )
    {
        // Identity, text keys and referenced data stay as they were; only the numbers, status
        // stacks and trait records are taken from upgradeState.
        attackDamage = upgradeState.GetAttackDamage();
        attackDamageBuff = upgradeState.GetAttackDamageBuff();
        additionalHP = upgradeState.GetAdditionalHP();
        additionalUnhealedHP = upgradeState.GetAdditionalUnhealedHP();
        costReduction = upgradeState.GetCostReduction();
        xCostReduction = upgradeState.GetXCostReduction();
        additionalHeal = upgradeState.GetAdditionalHeal();
        additionalSize = upgradeState.GetAdditionalSize();
        restrictSizeToRoomCapacity = upgradeState.GetRestrictSizeToRoomCapacity();
        additionalEquipmentLimit = upgradeState.GetAdditionalEquipmentLimit();

        additionalUpgradeSlotCount = upgradeState.GetAdditionalUpgradeSlotCount();

        statusEffectUpgrades = CopyStatusEffectUpgrades( upgradeState.GetStatusEffectUpgrades() );

        // The trait records travel with the values, as a list of their own.
        avoidClobberingExistingTraits = upgradeState.GetAvoidClobberingExistingTraits();
        traitsModified = new List<string>( upgradeState.traitsModified );
    }

    /// <summary>
    /// Multiplies each int stat and each status stack count, rounding up with Mathf.CeilToInt. A
    /// multiplier of 1.5 turns an attack bonus of 3 into 5 (4.5 rounded up) and a value of -3 into
    /// -4 (-4.5 rounded toward zero). Boolean flags are untouched.
    /// </summary>
    public void ScaleValues( float multiplier )
    {
        attackDamage = Mathf.CeilToInt( multiplier * attackDamage );
        attackDamageBuff = Mathf.CeilToInt( multiplier * attackDamageBuff );
        additionalHP = Mathf.CeilToInt( multiplier * additionalHP );
        additionalUnhealedHP = Mathf.CeilToInt( multiplier * additionalUnhealedHP );
        costReduction = Mathf.CeilToInt( multiplier * costReduction );
        xCostReduction = Mathf.CeilToInt( multiplier * xCostReduction );
        additionalHeal = Mathf.CeilToInt( multiplier * additionalHeal );
        additionalSize = Mathf.CeilToInt( multiplier * additionalSize );
        additionalEquipmentLimit = Mathf.CeilToInt( multiplier * additionalEquipmentLimit );

        additionalUpgradeSlotCount = Mathf.CeilToInt( multiplier * additionalUpgradeSlotCount );

        foreach ( StatusEffectStackData status in statusEffectUpgrades )
        {
            // Entries are changed in place; the Setup overloads and CopyValues give each state its
            // own entries, so this does not reach another state's stacks.
            status.count = Mathf.CeilToInt(multiplier * status.count );
        }
    }

    public void SetAttackDamage( int setAttackDamage ) { attackDamage = setAttackDamage; }
    public int GetAttackDamage() { return attackDamage; }

    public void SetAttackDamageBuff( int setAttackDamageBuff ) { attackDamageBuff = setAttackDamageBuff; }
    // The damage buff is the only value set at runtime rather than from data or a save.
    public void ClearRuntimeData() { attackDamageBuff = 0; }
    public int GetAttackDamageBuff() { return attackDamageBuff; }

    public void SetAdditionalHP( int setAdditionalHP ) { additionalHP = setAdditionalHP; }
    public int GetAdditionalHP() { return additionalHP; }

    public void SetAdditionalUnhealedHP( int setAdditionalUnhealedHP) { additionalUnhealedHP = setAdditionalUnhealedHP; }
    public int GetAdditionalUnhealedHP() { return additionalUnhealedHP; }

    public void SetCostReduction( int setCostReduction ) { costReduction = setCostReduction; }
    public int GetCostReduction() { return costReduction; }

    public void SetXCostReduction( int setCostReduction ) { xCostReduction = setCostReduction; }
    public int GetXCostReduction() { return xCostReduction; }

    public void SetAdditionalHeal( int setAdditionalHeal ) { additionalHeal = setAdditionalHeal; }
    public int GetAdditionalHeal() { return additionalHeal; }

    public void SetAdditionalSize( int setAdditionalSize ) { additionalSize = setAdditionalSize; }
    public int GetAdditionalSize() { return additionalSize; }
    /// <summary>
    /// There is no setter; the value comes from data, a copied state, or MergePreviousUpgrade.
    /// </summary>
    public bool GetRestrictSizeToRoomCapacity() { return restrictSizeToRoomCapacity; }

    public void SetAdditionalEquipmentLimit( int setAdditionalEquipment ) { additionalEquipmentLimit = setAdditionalEquipment; }
    public int GetAdditionalEquipmentLimit() { return additionalEquipmentLimit; }

    public void SetAdditionalUpgradeSlotCount( int setAdditionalUpgradeSlotCount ) { additionalUpgradeSlotCount = setAdditionalUpgradeSlotCount; }
    public int GetAdditionalUpgradeSlotCount() { return additionalUpgradeSlotCount; }

    public string GetAssetName() { return assetName; }

    public string GetUpgradeTitleKey() { return upgradeTitleKey; }
    public string GetUpgradeTitle() { return upgradeTitleKey.Localize(); }
    public string GetUpgradeDescriptionKey() { return upgradeDescriptionKey; }
    public string GetUpgradeNotificationKey() { return upgradeNotificationKey; }
    public bool GetUseUpgradeHighlightTextTags() { return useUpgradeHighlightTextTags; }
    public void SetShowUpgradeDescriptionOnCards( bool value ) { showUpgradeDescriptionOnCards = value; }
    public bool GetShowUpgradeDescriptionOnCards() { return showUpgradeDescriptionOnCards; }

    public void SetAvoidClobberingExistingTraits( bool value ) { avoidClobberingExistingTraits = value; }
    public bool GetAvoidClobberingExistingTraits() { return avoidClobberingExistingTraits; }

    /// <summary>
    /// Adds the name only once, so repeated calls leave a single entry.
    /// </summary>
    public void SetTraitModified( string traitStateName )
    {
        if ( !traitsModified.Contains( traitStateName ) )
        {
            traitsModified.Add( traitStateName );
        }
    }

    public bool GetTraitWasModified( string traitStateName )
    {
        return traitsModified.Contains( traitStateName );
    }

    public void ClearTraitsModified()
    {
        traitsModified.Clear();
    }

    public string GetUpgradeNotification()
    {
        // Returns an empty string when the key has no translation, otherwise the localized text.
        if ( !upgradeNotificationKey.HasTranslation() )
        {
            return string.Empty;
        }

        return upgradeNotificationKey.Localize();
    }

    /// <summary>
    /// Updates only the first entry with this id and adds nothing if none exists;
    /// AddStatusEffectUpgradeStacks is the variant that appends.
    /// </summary>
    public void SetStatusCount( string statusId, int numStacks )
    {
        foreach ( StatusEffectStackData status in statusEffectUpgrades )
        {
            if ( status.statusId == statusId )
            {
                status.count = numStacks;
                break;
            }
        }
    }

    /// <summary>
    /// Adds to the first entry with this id, or appends a new one. With an entry of 2 stacks,
    /// adding 3 gives 5; with no entry, a new entry of 3 is added.
    /// </summary>
    public void AddStatusEffectUpgradeStacks( string statusId, int numStacks )
    {
        bool foundPrevious = false;
        foreach ( StatusEffectStackData status in statusEffectUpgrades )
        {
            if ( status.statusId == statusId )
            {
                status.count += numStacks;
                foundPrevious = true;

                break;
            }
        }

        if ( !foundPrevious )
        {
            StatusEffectStackData newStatus = new StatusEffectStackData();
            newStatus.statusId = statusId;
            newStatus.count = numStacks;

            statusEffectUpgrades.Add( newStatus );
        }
    }

    /// <summary>
    /// Returns the live list; changes made through it change this state.
    /// </summary>
    public List<StatusEffectStackData> GetStatusEffectUpgrades()
    {
        return this.statusEffectUpgrades;
    }

    /// <summary>
    /// Clears the caller's list and fills it with a copy of each entry, so the caller can reuse one
    /// buffer and edit the copies without touching this state.
    /// </summary>
    public void GetStatusEffectUpgradesCopy( List<StatusEffectStackData> statusEffectUpgradesCopy )
    {
        statusEffectUpgradesCopy.Clear();

        foreach ( StatusEffectStackData status in this.statusEffectUpgrades )
        {
            statusEffectUpgradesCopy.Add( status.Copy() );
        }
    }

    /// <summary>
    /// Matches on id only; the stack count is not checked, so an entry with 0 stacks still counts.
    /// </summary>
    public bool HasStatusEffect( string statusId )
    {
        foreach ( var statusEffect in GetStatusEffectUpgrades() )
        {
            if ( statusEffect.statusId == statusId )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a new list of per-entry copies, sized up front from the source's capacity; a null
    /// source throws when its Capacity is read.
    /// </summary>
    public static List<StatusEffectStackData> CopyStatusEffectUpgrades( List<StatusEffectStackData> statusEffectUpgradesSrc)
    {
        List<StatusEffectStackData> statusEffectUpgradeCollection = new List<StatusEffectStackData>( statusEffectUpgradesSrc.Capacity );

        foreach ( var statusEffect in statusEffectUpgradesSrc )
        {
            statusEffectUpgradeCollection.Add( statusEffect.Copy() );
        }

        return statusEffectUpgradeCollection;
    }

    public CardData GetUnitAbilityUpgrade() { return unitAbilityUpgrade; }
    public CardData GetRoomAbilityUpgrade() { return roomAbilityUpgrade; }
    public bool GetDoNotReplaceExistingUnitAbility() { return doNotReplaceExistingUnitAbility; }

    public List<CardTraitData> GetTraitDataUpgrades()
    {
        return traitDataUpgrades;
    }

    public List<string> GetRemoveTraitUpgrades()
    {
        return removeTraitUpgrades;
    }

    public List<CharacterTriggerData> GetTriggerUpgrades()
    {
        return triggerUpgrades;
    }

    public List<CardTriggerEffectData> GetCardTriggerUpgrades()
    {
        return cardTriggerUpgrades;
    }

    public List<CardUpgradeData> GetUpgradesToRemove()
    {
        return upgradesToRemove;
    }

    public List<RoomModifierData> GetRoomModifierUpgrades()
    {
        return roomModifierUpgrades;
    }

    public List<CardUpgradeMaskData> GetFilters()
    {
        return filters; 
    }

    public Sprite GetUpgradeIcon()
    {
        return upgradeIcon;
    }

    public bool GetIsRegionRunUpgrade()
    {
        return isRegionRunUpgrade;
    }

    public bool GetHideUpgradeIconOnCard()
    {
        return hideUpgradeIconOnCard;
    }

    /// <summary>
    /// An icon shows only when one is set and hiding it on the card is off.
    /// </summary>
    public bool ShouldShowIcon()
    {
        return upgradeIcon != null && !hideUpgradeIconOnCard;
    }

    public void SetRemoveOnDiscard( bool setRemoveOnDiscard )
    {
        removeOnDiscard = setRemoveOnDiscard;
    }

    public bool GetRemoveOnDiscard()
    {
        return removeOnDiscard;
    }

    public bool IsUnique()
    {
        return isUnique;
    }

    public void SetIsUnique( bool setIsUnique )
    {
        isUnique = setIsUnique;
    }

    public bool GetExcludeFromClones()
    {
        return excludeFromClones;
    }

    public void SetExcludeFromClones(bool value)
    {
        excludeFromClones = value;
    }

    public bool GetSkipDefaultStatusEffectNotifs()
    {
        return skipDefaultStatusEffectNotifs;
    }

    public void SetSkipDefaultStatusEffectNotifs(bool value)
    {
        skipDefaultStatusEffectNotifs = value;
    }

    // Attempts to combine this upgrade state with a previous one
    // by removing or merging duplicate stat upgrades and effects
    public void MergePreviousUpgrade( CardUpgradeState oldUpgrade)
    {
        // Each pair of stats ends with only one side keeping its value. New 2 and old 2 sets the
        // new one to 0, while new 3 and old 2 sets the old one to 0. The old state is changed
        // through ref, so this call edits both objects.
        this.MergeStat( ref this.attackDamage, ref oldUpgrade.attackDamage );
        this.MergeStat( ref this.attackDamageBuff, ref oldUpgrade.attackDamageBuff );
        this.MergeStat( ref this.additionalHP, ref oldUpgrade.additionalHP );
        this.MergeStat( ref this.additionalUnhealedHP, ref oldUpgrade.additionalUnhealedHP );
        this.MergeStat( ref this.costReduction, ref oldUpgrade.costReduction );
        this.MergeStat( ref this.xCostReduction, ref oldUpgrade.xCostReduction );
        this.MergeStat( ref this.additionalHeal, ref oldUpgrade.additionalHeal );
        this.MergeStat( ref this.additionalSize, ref oldUpgrade.additionalSize );
        this.MergeStat( ref this.additionalEquipmentLimit, ref oldUpgrade.additionalEquipmentLimit );
        // Lists are reconciled the same way with a comparer for each element type; see MergeList.
        this.MergeList( this.statusEffectUpgrades, oldUpgrade.statusEffectUpgrades, StatusEffectStackData.Equals );
        this.MergeList( this.traitDataUpgrades, oldUpgrade.traitDataUpgrades, CardTraitData.Matches );
        this.MergeList( this.removeTraitUpgrades, oldUpgrade.removeTraitUpgrades, string.Equals );
        this.MergeList( this.triggerUpgrades, oldUpgrade.triggerUpgrades, CharacterTriggerData.Matches );
        this.MergeList( this.cardTriggerUpgrades, oldUpgrade.cardTriggerUpgrades, CardTriggerEffectData.Matches );
        this.MergeList( this.roomModifierUpgrades, oldUpgrade.roomModifierUpgrades, RoomModifierData.Matches );
        // A unit ability identical to the old one is dropped from the new state. Otherwise, unless
        // the new state opts out, the old state's ability is cleared, even when the new state has
        // none.
        if ( this.unitAbilityUpgrade != null && this.unitAbilityUpgrade == oldUpgrade.unitAbilityUpgrade )
        {
            this.unitAbilityUpgrade = null;
        }
        else if ( !this.doNotReplaceExistingUnitAbility )
        {
            oldUpgrade.unitAbilityUpgrade = null;
        }

        // if the upgrade already restricts to room capacity, ensure any
        // upgrade already applied to the card maintains that restriction
        if ( oldUpgrade.restrictSizeToRoomCapacity )
        {
            this.restrictSizeToRoomCapacity = true;
        }

        // When both want their description shown on the card, only the new one keeps it.
        if ( this.GetShowUpgradeDescriptionOnCards() && oldUpgrade.GetShowUpgradeDescriptionOnCards() )
        {
            oldUpgrade.SetShowUpgradeDescriptionOnCards( false );
        }
    }

    /// <summary>
    /// For the int stats passed here the null check always passes, so the outcome rests on Equals
    /// alone.
    /// </summary>
    private void MergeStat<T>( ref T newStat, ref T oldStat )
    {
        if ( newStat != null && newStat.Equals( oldStat ) )
        {
            // if they are the same, remove the new upgrade
            newStat = default(T);
        }
        else
        {
            // if they are different, remove the old upgrade
            oldStat = default(T);
        }
    }

    /// <summary>
    /// For each old element, the first matching new element (searched from the end) is removed, and
    /// an old element with no match is removed from the old list. Old [A, B] with new [A, C] ends
    /// as old [A] and new [C]. One old match removes only one new copy, so old [A] with new [A, A]
    /// leaves new [A]. Both loops run backward, so RemoveAt never shifts an index still to be
    /// visited.
    /// </summary>
    private void MergeList<T>( List<T> newList, List<T> oldList, Func<T,T,bool> comparer )
    {
        // accounting for duplicates, compare every element in oldList to every element in newList
        for ( int i = oldList.Count - 1; i >= 0; i-- )
        {
            bool foundMatch = false;
            for ( int j = newList.Count - 1; j >= 0; j-- )
            {
                if ( comparer( oldList[i], newList[j] ) )
                {
                    newList.RemoveAt( j );
                    foundMatch = true;
                    break;
                }
            }

            if ( !foundMatch )
            {
                oldList.RemoveAt( i );
            }
        }
    }

    public override string ToString()
    {
        // Returns the asset name when one is set; otherwise the default object text, as after the
        // parameterless Setup.
        if ( !string.IsNullOrEmpty( assetName ) )
        {
            return assetName;
        }
        return base.ToString();
    }

    /// <summary>
    /// Walks every card effect of every card trigger upgrade and returns true at the first match;
    /// with no triggers or no match it returns false.
    /// </summary>
    public bool HasCardTriggerCardEffect<T>() where T : ICardEffect
    {
        foreach ( CardTriggerEffectData cardTriggerUpgrade in cardTriggerUpgrades )
        {
            foreach ( CardEffectData cardEffectData in cardTriggerUpgrade.GetCardEffects() )
            {
                Type cardEffectType = cardEffectData.GetEffectStateType();
                if ( cardEffectType is T )
                {
                    return true;
                }

                // For an interface T, any effect whose state type implements T counts as a match.
                if ( typeof(T).IsInterface && typeof(T).IsAssignableFrom(cardEffectType ) )
                {
                    return true;
                }
            }
        }

        return false;
    }
}
