/*
 * Holds the serialized settings for one card effect. It names the effect's state class by string,
 * resolves that name through TypeNameCache and hands out the rest mostly through plain getters. A
 * few getters derive values. GetIntInRange rolls a scaled random number when a range is enabled,
 * and the ToString methods format the same numbers for text. Status effect stacks pass through
 * GameEffectHelper unless modifiers are disallowed. The Collect methods gather every card and
 * character the effect references.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class CardEffectData : ICardEffectDataOrState, IEffectData
{
    public CardEffectData() { }

    /// <summary>
    /// Builds an effect in code rather than from serialized data. It sets shouldTest and
    /// TargetMode.Room, empty filter arrays and an empty character pool. With the parameterless
    /// constructor the pool has no initializer and starts null, which is why
    /// CollectReferencedCharacters checks it. The status effects array is replaced by a one-element
    /// array only when a stack is passed; otherwise it keeps its empty initializer.
    /// </summary>
    public CardEffectData(string effectStateName, CharacterData paramCharacterData, Team.Type targetTeamType, StatusEffectStackData statusEffectStack = null)
    {
        this.effectStateName = effectStateName;
        this.paramCharacterData = paramCharacterData;
        this.targetTeamType = targetTeamType;
        this.shouldTest = true;
        this.targetMode = TargetMode.Room;
        this.targetModeStatusEffectsFilter = Array.Empty<string>();
        this.targetModeStatusEffectsExcludedFilter = Array.Empty<string>();
        this.paramCharacterDataPool = new List<CharacterData>();
        if (statusEffectStack != null)
            this.paramStatusEffects = new[] { statusEffectStack };
    }

    /// <summary>
    /// Both is the first value, so an unset targetModeHealthFilter reads as Both.
    /// </summary>
    public enum HealthFilter
    {
        Both,
        Undamaged,
        Damaged
    }

    /// <summary>
    /// ChooseToHand is the first value and therefore the default for targetCardSelectionMode.
    /// </summary>
    public enum CardSelectionMode
    {
        ChooseToHand,
        RandomToHand,
        ChooseToDeck,
        RandomToDeck,
        RandomToRoom,
        RandomToHandWithUpgrades,
        RandomToRoomUntilCapacityFull
    }

    /// <summary>
    /// Type name resolved at runtime by GetEffectStateType; both name getters return this same
    /// string.
    /// </summary>
    [SerializeField] private string effectStateName;

    [SerializeField] private TargetMode targetMode;

    [SerializeField] private bool suppressPyreRoomFocus;

    [SerializeField]
    [Tooltip("Filter based on the status effects on possible targets")] private string[] targetModeStatusEffectsFilter = Array.Empty<string>();
    [SerializeField]
    [Tooltip("Filter based on the status effects that must not be present on possible targets")] private string[] targetModeStatusEffectsExcludedFilter = Array.Empty<string>();
    [SerializeField]
    [Tooltip("Filter based on the health of possible targets")] private HealthFilter targetModeHealthFilter;
    [SerializeField] 
    [Tooltip("Filter out enemy Bosses")] private bool targetIgnoreBosses;
    [SerializeField] private bool filterBasedOnMainSubClass;
    [SerializeField]
    [Tooltip("Determines if modifiers are copied to the new card being created")]
    private bool copyModifiersFromSource;
    [SerializeField]
    [Tooltip("Determines if temporary card modifiers are ignored")]
    private bool ignoreTemporaryModifiersFromSource;
    /// <summary>
    /// Marked with EnumFlag, and defaults to Heroes when neither the inspector nor the constructor
    /// sets it.
    /// </summary>
    [SerializeField][EnumFlag] private Team.Type targetTeamType = Team.Type.Heroes;
    [SerializeField] private string targetCharacterSubtype;
    [SerializeField]
    private List<string> targetCharacterExcludedSubtypes = new List<string>();
    [SerializeField] private CardType targetCardType;
    [SerializeField] private CardSelectionMode targetCardSelectionMode;
    
    [SerializeField] private CharacterUI.Anim animToPlay;
    
    [SerializeField] private bool showPyreNotification;

    [SerializeField, VfxAtLoc(VfxAtLoc.LocAttr.All, true)]
    [Tooltip("VFX to play on the unit causing the effect")] private VfxAtLoc appliedToSelfVFX;

    [SerializeField, VfxAtLoc(VfxAtLoc.LocAttr.All, true)]
    [Tooltip("VFX to play on the target units")] private VfxAtLoc appliedVFX;
    
    [SerializeField]
    [Tooltip("TRUE = Effect fires normally if its test conditions are satisfied when played.\n" +
             "FALSE = Effect fires only when triggered by some other special-case logic.")]
    private bool shouldTest = true;

    [SerializeField]
    [Tooltip("Effects after this one will be skipped, but the attempt wont totally fail")]
    private bool shouldCancelSubsequentEffectsIfTestFails;

    [SerializeField]
    [Tooltip("Completely fail the attempt for this card if this CardEffect fails")]
    private bool shouldFailToCastIfTestFails;

    /// <summary>
    /// Chooses between paramInt and the paramMinInt..paramMaxInt range in GetIntInRange and
    /// ToStringIntOrIntRange.
    /// </summary>
    [SerializeField] private bool useIntRange = false;
    [SerializeField] private int paramInt = 0;
    [SerializeField] private int additionalParamInt = 0;
    [SerializeField] private int additionalParamInt1 = 0;
    [SerializeField] private string paramStr;
    [SerializeField] private bool paramBool = false;
    [SerializeField] private bool paramBool2 = false;
    [SerializeField] private bool paramBool3 = false;
    [SerializeField] private float paramFloat = 0;
    [SerializeField] private string paramSubtype;
    [SerializeField] private int paramMinInt = 0;
    [SerializeField] private int paramMaxInt = 0;
    
    [SerializeField]
    [Tooltip("Ignore bonus stack count effects from Traits and Relics.")]
    private bool disallowStatusEffectStackModifiers = false;
    
    [SerializeField]
    [Tooltip("Multiplier based on number of stacks on a status effect on this unit.")]
    private bool useStatusEffectStackMultiplier = false;
    [SerializeField] private string statusEffectStackMultiplier;
    
    [SerializeField]
    [Tooltip("Multiplier based on number of hp missing on this unit.")]
    private bool useHealthMissingStackMultiplier = false;
    
    [SerializeField]
    [Tooltip("Multiplier based on how much magic power is in the room.")]
    private bool useMagicPowerMultiplier = false;
    
    [SerializeField] private CharacterData paramCharacterData = null;
    [SerializeField] private CharacterData paramAdditionalCharacterData = null;
    [SerializeField] private List<CharacterData> paramCharacterDataPool;
    [SerializeField] private RoomData paramRoomData = null;
    [SerializeField] private CardPool paramCardPool = null;
    [SerializeField] private CardUpgradeMaskData paramCardFilter = null;
    [SerializeField] private CardUpgradeMaskData paramCardFilterSecondary = null;
    [SerializeField] private CharacterTriggerData.Trigger paramTrigger;
    [SerializeField] private StatusEffectStackData[] paramStatusEffects = new StatusEffectStackData[0];
    [SerializeField] private CardUpgradeData paramCardUpgradeData = null;
    [SerializeField] private CardData paramCardData = null;
    [SerializeField] private RelicData paramRelicData = null;
    [SerializeField] private GrantableRewardData paramRewardData = null;

    [SerializeField]
    [Tooltip("Can be checked to manually prevent the CardEffect tooltip from appearing")]
    private bool hideTooltip = false;

    [SerializeField]
    [Tooltip("Check to manually prevent status effect params from showing tooltips")] private bool statusEffectTooltipsSuppressed = false;

    [SerializeField]
    [Tooltip("Enter the localization keys for additional tooltips to display for this effect")] 
    private AdditionalTooltipData[] additionalTooltips = new AdditionalTooltipData[0];

    [SerializeField]
    private Vector3 paramTimingDelays = Vector3.zero;

    /// <summary>
    /// Scales only the range path (GetIntInRange and ToStringParamIntRange); paramInt is never
    /// multiplied here.
    /// </summary>
    [SerializeField] private float paramMultiplier = 1f;

    public string GetEffectStateName() => effectStateName;

    public Type GetEffectStateType()
    {
        return LansaLix.TypeNameCache.GetType(effectStateName);
    }

    public string GetEffectClassOrStateName() => effectStateName;

    public TargetMode GetTargetMode() => targetMode;

    public bool GetShouldSuppressPyreRoomFocus() => suppressPyreRoomFocus;

    public string[] GetTargetModeStatusEffectsFilter() => targetModeStatusEffectsFilter;
    public string[] GetTargetModeStatusEffectsExcludedFilter() => targetModeStatusEffectsExcludedFilter;
    public HealthFilter GetTargetModeHealthFilter() => targetModeHealthFilter;
    public bool GetTargetIgnoreBosses() => targetIgnoreBosses;
    public bool GetFilterBasedOnMainSubClass() => filterBasedOnMainSubClass;
    public bool GetCopyModifiersFromSource() => copyModifiersFromSource;
    public bool GetIgnoreTempModifiersFromSource() => ignoreTemporaryModifiersFromSource;
    public Team.Type GetTargetTeamType() => targetTeamType;
    public SubtypeData GetTargetCharacterSubtype() => SubtypeManager.GetSubtypeData(targetCharacterSubtype);
    /// <summary>
    /// Fills a caller-supplied list so it can be reused across calls. A null list is ignored, and
    /// the list is cleared first so repeated calls don't accumulate entries. Names that resolve to
    /// a subtype whose IsNone is true are dropped.
    /// </summary>
    public void GetTargetCharacterExcludedSubtypes(List<SubtypeData> excludedSubtypesOut)
    {
        if (excludedSubtypesOut is null)
            return;

        excludedSubtypesOut.Clear();
        foreach (string subtypeName in targetCharacterExcludedSubtypes)
        {
            SubtypeData subtypeData = SubtypeManager.GetSubtypeData(subtypeName);
            if (!subtypeData.IsNone) 
                excludedSubtypesOut.Add(subtypeData);
        }
    }
    public CardType GetTargetCardType() => targetCardType;
    public CardSelectionMode GetTargetCardSelectionMode() => targetCardSelectionMode;
    
    public VfxAtLoc GetAppliedVFX() => appliedVFX;
    public VfxAtLoc GetAppliedToSelfVFX() => appliedToSelfVFX;
    
    public CharacterUI.Anim GetAnimToPlay() => animToPlay;
    
    public bool ShoulShowPyreNotification() => showPyreNotification;

    public bool GetUseIntRange() => useIntRange;
    
    /// <summary>
    /// With the range enabled, the random roll is multiplied and then floored. For example, min 2,
    /// max 5 and multiplier 1.5 with a roll of 3 gives 4.5, which floors to 4. FloorToInt rounds
    /// toward negative infinity, so -4.5 becomes -5. With the range disabled, paramInt is returned
    /// unscaled and no random value is drawn.
    /// </summary>
    public int GetIntInRange(RngId rngId)
    {
        if (useIntRange)
        {
            return Mathf.FloorToInt(paramMultiplier * RandomManager.Range(paramMinInt, paramMaxInt, rngId));
        }
        else
        {
            return paramInt;
        }
    }
    
    public bool GetShouldTest() { return shouldTest; }

    public bool GetShouldCancelSubsequentEffectsIfTestFails()
    {
        return shouldCancelSubsequentEffectsIfTestFails;
    }

    public bool GetShouldFailToCastIfTestFails()
    {
        return shouldFailToCastIfTestFails;
    }

    /// <summary>
    /// Text counterpart of GetIntInRange, choosing the same branch by useIntRange.
    /// </summary>
    public string ToStringIntOrIntRange(bool absoluteValue = false, int additional = 0)
    {
        if (useIntRange)
        {
            return ToStringParamIntRange(absoluteValue, additional);
        }
        else
        {
            return ToStringParamInt(absoluteValue, additional);
        }
    }
    
    /// <summary>
    /// additional is added before the absolute value is taken. For example, paramInt -3 with
    /// additional 1 gives "1"'s neighbour -2, which prints as "2".
    /// </summary>
    public string ToStringParamInt(bool absoluteValue = false, int additional = 0)
    {
        if (absoluteValue)
            return Mathf.Abs(paramInt + additional).ToString();
        else
            return (paramInt + additional).ToString();
    }
    
    public string ToStringParamIntRange(bool absoluteValue = false, int additional = 0)
    {
        // Here additional is added before multiplying, and the absolute value comes after
        // flooring. For example, min 2, max 4, additional 1 and multiplier 1.5 give floor(4.5)=4
        // and floor(7.5)=7, so the text is "4-7".
        int firstInt = Mathf.FloorToInt(paramMultiplier * (paramMinInt + additional));
        int secondInt = Mathf.FloorToInt(paramMultiplier * (paramMaxInt + additional));
        if (absoluteValue)
            return string.Format("{0}-{1}", Mathf.Abs(firstInt), Mathf.Abs(secondInt));
        else
            return string.Format("{0}-{1}", firstInt, secondInt);
    }

    public int GetParamInt() => paramInt;
    public int GetUnmodifiedParamInt() => paramInt;
    public int GetAdditionalParamInt() => additionalParamInt;
    public int GetAdditionalParamInt1() => additionalParamInt1;

    public int GetParamMinInt() => paramMinInt;
    public int GetUnmodifiedParamMinInt() => paramMinInt;
    public int GetParamMaxInt() => paramMaxInt;
    public int GetUnmodifiedParamMaxInt() => paramMaxInt;

    public float GetParamMultiplier() => paramMultiplier;
    
    public bool GetDisallowStatusEffectStackModifiers() => disallowStatusEffectStackModifiers;
    
    public bool GetUseStatusEffectStackMultiplier() => useStatusEffectStackMultiplier;
    
    public string GetStatusEffectStackMultiplier() => statusEffectStackMultiplier;
    
    public bool GetUseHealthMissingStackMultiplier() => useHealthMissingStackMultiplier;
    
    public bool GetUseMagicPowerMultiplier() => useMagicPowerMultiplier;
    
    public string GetParamStr() => paramStr;
    public bool GetParamBool() => paramBool;
    public bool GetParamBool2() => paramBool2;
    public bool GetParamBool3() => paramBool3;
    public float GetParamFloat() => paramFloat;

    public SubtypeData GetParamSubtype() => SubtypeManager.GetSubtypeData(paramSubtype);

    public CharacterTriggerData.Trigger GetParamTrigger() => paramTrigger;
    
    public CharacterData GetParamCharacterData() => paramCharacterData;
    public CharacterData GetParamAdditionalCharacterData() => paramAdditionalCharacterData;
    public List<CharacterData> GetParamCharacterDataPool() => paramCharacterDataPool;
    public RoomData GetParamRoomData() => paramRoomData;
    public CardPool GetParamCardPool() => paramCardPool;
    public CardUpgradeMaskData GetParamCardFilter() => paramCardFilter;
    public CardUpgradeMaskData GetParamCardFilterSecondary() => paramCardFilterSecondary;
    public StatusEffectStackData[] GetParamStatusEffectStackData() => GetParamStatusEffects();
    /// <summary>
    /// When stack modifiers are disallowed, the stored array itself is returned untouched.
    /// Otherwise GameEffectHelper computes the modified stacks from the character, card context and
    /// relic manager, using the adders and duality switches.
    /// </summary>
    public StatusEffectStackData[] GetParamStatusEffectStackDataModified(RelicManager relicManager, CharacterState onCharacter, CardState cardContext, bool includeAdders = true, bool applyDuality = false)
    {
        if (GetDisallowStatusEffectStackModifiers())
            return paramStatusEffects;

        return GameEffectHelper.GetParamStatusEffectStackDataModified(paramStatusEffects, onCharacter, cardContext, relicManager, includeAdders, applyDuality);
    }
    
    public StatusEffectStackData[] GetParamStatusEffects() => paramStatusEffects;
    public CardUpgradeData GetParamCardUpgradeData() => paramCardUpgradeData;
    /// <summary>
    /// Reads Length directly, relying on the field initializer or the constructor to keep the array
    /// non-null.
    /// </summary>
    public int GetParamStatusEffectsCount() => paramStatusEffects.Length;

    /// <summary>
    /// poolCards starts null and is filled through ref by the pool filter, which applies
    /// paramCardFilter only (no secondary filter). The explicit card and the upgrade's unit ability
    /// card are then added when present. Whether duplicates are kept depends on the collection the
    /// caller passes.
    /// </summary>
    public void CollectReferencedCards(ICollection<CardData> collected)
    {
        var poolCards = (List<CardData>)null;
        CardEffectState.GetFilteredCardListFromPool(
            this.paramCardPool,
            this.paramCardFilter,
            null,
            ref poolCards);
        foreach (CardData card in poolCards)
            collected.Add(card);
        if (this.paramCardData != null)
            collected.Add(this.paramCardData);
        // The ability card is added only when both the upgrade data and its unit ability upgrade
        // are present.
        if (GameObjectUtil.OrNull(this.paramCardUpgradeData)?.GetUnitAbilityUpgrade() != null)
            collected.Add(this.paramCardUpgradeData.GetUnitAbilityUpgrade());
    }

    /// <summary>
    /// Adds the direct character references and every pool entry, then lets the upgrade data add
    /// its own nested characters.
    /// </summary>
    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        if (this.paramCharacterData != null)
            collected.Add(this.paramCharacterData);
        if (this.paramAdditionalCharacterData != null)
            collected.Add(this.paramAdditionalCharacterData);
        if (this.paramCharacterDataPool != null)
        {
            foreach (CharacterData characterData in this.paramCharacterDataPool)
                collected.Add(characterData);
        }
        if (this.paramCardUpgradeData != null)
            this.paramCardUpgradeData.CollectReferencedCharacters(collected);
    }

    public Vector3 GetParamTimingDelays() => paramTimingDelays;
    public CardData GetParamCardData() => paramCardData;
    public RelicData GetParamRelicData() => paramRelicData;
    public GrantableRewardData GetParamRewardData() => paramRewardData;

    public bool GetHideTooltip() => hideTooltip;
    public bool GetStatusEffectTooltipsSuppressed() => statusEffectTooltipsSuppressed;
    public AdditionalTooltipData[] GetAdditionalTooltips() => additionalTooltips;
    
    /// <summary>
    /// A tooltip preview card exists only when the pool holds exactly one card. No pool, an empty
    /// pool or several cards all return null.
    /// </summary>
    public CardData GetGeneratedCardDataForTooltip()
    {
        if (paramCardPool != null && paramCardPool.GetNumCards() == 1)
        {
            return paramCardPool.GetCardAtIndex(0);
        }
        
        return null;
    }

    /// <summary>
    /// Overwrites the serialized target mode on this instance at runtime.
    /// </summary>
    public void Cheat_SetTargetMode(TargetMode targetMode)
    {
        this.targetMode = targetMode;
    }
}
