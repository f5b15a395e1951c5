/*
 * Holds the serialized, inspector-edited configuration of one relic effect: a class name plus a
 * wide set of generic parameters (ints, bools, floats, strings, pools, filters, rewards, tooltips)
 * whose meaning depends on which effect reads them. The effect classes copy what they need in
 * their Initialize methods; for example, several draw effects read ParamInt2 as a card count while
 * the ember effect reads ParamInt as an ember amount. Nearly every member is a getter that returns
 * the stored value or reference as-is. Only a few compute anything: a random int within a range,
 * subtype lookups through SubtypeManager, localized tooltip text, and collecting referenced
 * characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public sealed class RelicEffectData : ICardEffectDataOrState, IEffectData
{
    public CollectableRarity GetParamCardRarityType()
    {
        return paramCardRarityType;
    }
    public List<MerchantData> GetMerchantDataList()
    {
        return paramMerchantList;
    }

    public int GetRelicScalingCount()
    {
        return relicScalingCount;
    }

        // Structural
        [SerializeField] private string relicEffectClassName;

    // Parameters
    [SerializeField] private Team.Type paramSourceTeam;

    /// <summary>
    /// Generic integer slots whose meaning comes from the effect that reads them: ParamInt is the
    /// ember amount for one effect and a draw count for others, while ParamInt2 is a draw count in
    /// several.
    /// </summary>
    [SerializeField] private int paramInt;
    [SerializeField] private int paramInt2;
    [SerializeField] private int paramInt3;
    [SerializeField] private float paramFloat;
    /// <summary>
    /// When true, GetIntInRange picks from paramMinInt and paramMaxInt instead of returning
    /// paramInt; the plain int getters are unaffected by this flag.
    /// </summary>
    [SerializeField] private bool paramUseIntRange;
    [SerializeField] private int paramMinInt;
    [SerializeField] private int paramMaxInt;
    [SerializeField] private string paramString;
    /// <summary>
    /// FormerlySerializedAs makes values saved under the older field name load into this field, so
    /// the attribute must stay for older assets to keep their subtype.
    /// </summary>
    [FormerlySerializedAs("paramCharacterSubtypeNew")]
    [SerializeField] private string paramCharacterSubtype;
    /// <summary>
    /// Stored as subtype ids; GetParamExcludeCharacterSubtypes resolves each one to SubtypeData on
    /// request.
    /// </summary>
    [SerializeField] private string[] paramExcludeCharacterSubtypes;
    [SerializeField] private SpecialCharacterType paramSpecialCharacterType;
    [SerializeField] private bool paramBool;
    [SerializeField] private bool paramBool2;
    [SerializeField] private bool paramBool3;
    [SerializeField] private bool paramBool4;
    [SerializeField] private StatusEffectStackData[] paramStatusEffects;
    [SerializeField] private CharacterTriggerData.Trigger paramTrigger;
    /// <summary>
    /// Lists with initializers start empty, so a freshly constructed instance returns an empty list
    /// rather than null from their getters.
    /// </summary>
    [SerializeField] private List<CardEffectData> paramCardEffects = new List<CardEffectData>();
    /// <summary>
    /// FrontInRoom is the target mode used when nothing else is set.
    /// </summary>
    [SerializeField] private TargetMode paramTargetMode = TargetMode.FrontInRoom;
    [SerializeField] private RoomData paramRoomData;
    [SerializeField] private CardType paramCardType;
    [SerializeField] private CardPool paramCardPool;
    [SerializeField] private RandomChampionPool paramRandomChampionPool;
    [SerializeField] private EnhancerPool paramEnhancerPool;
    /// <summary>
    /// The two card filters are read by the shown effects either as a trigger filter and a draw
    /// filter, or as the type-1 and type-2 draw filters.
    /// </summary>
    [SerializeField] private CardUpgradeMaskData paramCardFilter;
    [SerializeField] private CardUpgradeMaskData paramCardFilterSecondary;
    [SerializeField] private CardSetBuilder paramCardSetBuilder;
    [SerializeField] private CollectableRelicData paramRelic;
    [SerializeField] private CovenantData paramCovenant;
    [SerializeField] private RewardData paramReward;
    [SerializeField] private RewardData paramReward2;
    [SerializeField] private GrantableRewardData paramGrantableReward;
    [SerializeField] private RarityTicketType paramRarityTicketType;
    [SerializeField] private List<RarityTicketMultiplier> paramRarityMultipliers = new List<RarityTicketMultiplier>();
    
    [SerializeField][VfxAtLocAttribute(VfxAtLoc.LocAttr.All, false, false)] private VfxAtLoc appliedVfx;

    /// <summary>
    /// These hold localization keys, not display text; GetTooltipTitle and GetTooltipBody translate
    /// them on every call.
    /// </summary>
    [SerializeField][LocalizedTextKey(false, true)] private string tooltipTitleKey;
    [SerializeField][LocalizedTextKey(false, true)] private string tooltipBodyKey;
    /// <summary>
    /// Defaults to an empty array, so a new instance never hands out null from
    /// GetAdditionalTooltips.
    /// </summary>
    [SerializeField, Tooltip("Enter the localization keys for additional tooltips to display for this effect")] private AdditionalTooltipData[] additionalTooltips = new AdditionalTooltipData[0];
    [SerializeField, Tooltip("RelicEffects that implement ITriggerRelicEffect will show those triggers as tooltips. In some cases, we don't want to show those tooltips.")] private bool triggerTooltipsSuppressed;

    [SerializeField] private bool notificationSuppressed;

    /// <summary>
    /// Has no initializer, which is why CollectReferencedCharacters checks it for null before
    /// iterating.
    /// </summary>
    [SerializeField] private List<CharacterData> paramCharacters;
    [SerializeField] private CharacterSubstitution paramCharacterSubstitution;

    [SerializeField] private List<RelicEffectCondition> effectConditions;

    [SerializeField] private string sourceCardTraitParam;
    [SerializeField] private string targetCardTraitParam;

    [SerializeField] private List<CardTraitData> traits = new List<CardTraitData>();
    [SerializeField] private List<CardTraitData> excludedTraits = new List<CardTraitData>();

    [SerializeField] private List<CharacterTriggerData> triggers = new List<CharacterTriggerData>();

    [SerializeField] private List<CardTriggerType> cardTriggers = new List<CardTriggerType>();

    [SerializeField] private CardData paramCardData;

    [SerializeField] private CardUpgradeData paramCardUpgradeData;
    [SerializeField] private CardUpgradePool paramCardUpgradePool;
    [SerializeField] private CardUpgradeMaskData paramCardUpgradeMaskData;
    [SerializeField] private int relicScalingCount;
    [SerializeField] private CollectableRarity paramCardRarityType;
    [SerializeField] private List<MerchantData> paramMerchantList = new List<MerchantData>();

    /// <summary>
    /// GetEffectClassOrStateName returns this same string, because relic data has only a class name
    /// to offer.
    /// </summary>
    public string GetEffectClassName()
    {
        return relicEffectClassName;
    }

    public string GetEffectClassOrStateName()
    {
        return relicEffectClassName;
    }

    public Team.Type GetParamSourceTeam()
    {
        return paramSourceTeam;
    }

    public int GetParamInt()
    {
        return paramInt;
    }

    public int GetParamInt2()
    {
        return paramInt2;
    }

    public int GetParamInt3()
    {
        return paramInt3;
    }

    public float GetParamFloat()
    {
        return paramFloat;
    }

    public bool GetUseIntRange()
    {
        return paramUseIntRange;
    }

    /// <summary>
    /// With paramUseIntRange set, this returns RandomManager.Range(paramMinInt, paramMaxInt, rngId)
    /// on the stream the caller names. Otherwise it returns paramInt without calling RandomManager
    /// at all. For example, min 2 and max 5 give whatever Range yields for those bounds, and
    /// paramInt is ignored.
    /// </summary>
    public int GetIntInRange(RngId rngId)
    {
        if (paramUseIntRange)
        {
            return RandomManager.Range(paramMinInt, paramMaxInt, rngId);
        }

        return paramInt;
    }

    public int GetParamMinInt()
    {
        return paramMinInt;
    }

    public int GetParamMaxInt()
    {
        return paramMaxInt;
    }

    public string GetParamString()
    {
        return paramString;
    }


    public bool GetParamBool()
    {
        return paramBool;
    }

    public bool GetParamBool2()
    {
        return paramBool2;
    }

    public bool GetParamBool3()
    {
        return paramBool3;
    }

    public bool GetParamBool4()
    {
        return paramBool4;
    }

    /// <summary>
    /// Looks the stored id up through SubtypeManager on every call instead of caching the
    /// SubtypeData.
    /// </summary>
    public SubtypeData GetParamCharacterSubtype()
    {
        return SubtypeManager.GetSubtypeData(paramCharacterSubtype);
    }

    /// <summary>
    /// Builds a new array on every call, with the same length and order as the stored ids and each
    /// entry resolved through SubtypeManager. Callers can keep or change the result without
    /// touching the stored ids.
    /// </summary>
    public SubtypeData[] GetParamExcludeCharacterSubtypes()
    {
        SubtypeData[] exclusions = new SubtypeData[paramExcludeCharacterSubtypes.Length];
        for (int i = 0; i < paramExcludeCharacterSubtypes.Length; i++)
        {
            string subtypeId = paramExcludeCharacterSubtypes[i];
            exclusions[i] = SubtypeManager.GetSubtypeData(subtypeId);
        }
        return exclusions;
    }

    public SpecialCharacterType GetParamSpecialCharacterType()
    {
        return paramSpecialCharacterType;
    }

    public StatusEffectStackData[] GetParamStatusEffects()
    {
        return paramStatusEffects;
    }

    /// <summary>
    /// None of the arguments are read; the stored array itself is returned, so this path applies no
    /// relic, character or card modifiers.
    /// </summary>
    public StatusEffectStackData[] GetParamStatusEffectStackDataModified(
        RelicManager relicManager, 
        CharacterState onCharacter,
        CardState cardContext,
        bool includeAdders = true, 
        bool applyDuality = false)
    {
        return paramStatusEffects;
    }

    public List<CardEffectData> GetParamCardEffectData()
    {
        return paramCardEffects;
    }

    public CharacterTriggerData.Trigger GetParamTrigger()
    {
        return paramTrigger;
    }

    public TargetMode GetTargetMode()
    {
        return paramTargetMode;
    }

    public RoomData GetParamRoomData()
    {
        return paramRoomData;
    }

    public CardType GetParamCardType()
    {
        return paramCardType;
    }

    public CardPool GetParamCardPool()
    {
        return paramCardPool;
    }

    public RandomChampionPool GetParamRandomChampionPool()
    {
        return paramRandomChampionPool;
    }

    public EnhancerPool GetParamEnhancerPool()
    {
        return paramEnhancerPool;
    }

    public CardUpgradeMaskData GetParamCardFilter()
    {
        return paramCardFilter;
    }

    public CardUpgradeMaskData GetParamCardFilterSecondary()
    {
        return paramCardFilterSecondary;
    }

    public CardSetBuilder GetParamCardSetBuilder()
    {
        return paramCardSetBuilder;
    }

    public CovenantData GetParamCovenant()
    {
        return paramCovenant;
    }

    public CollectableRelicData GetParamRelic()
    {
        return paramRelic;
    }

    public RewardData GetParamReward()
    {
        return paramReward;
    }

    public RewardData GetParamReward2()
    {
        return paramReward2;
    }

    public GrantableRewardData GetParamGrantableReward()
    {
        return paramGrantableReward;
    }

    public RarityTicketType GetParamRarityTicketType()
    {
        return paramRarityTicketType;
    }

    public List<RarityTicketMultiplier> GetParamRarityMultipliers()
    {
        return paramRarityMultipliers;
    }

    public VfxAtLoc GetAppliedVfx()
    {
        return appliedVfx;
    }

    /// <summary>
    /// A key with no translation yields string.Empty; otherwise the key's localized text is
    /// returned.
    /// </summary>
    public string GetTooltipTitle()
    {
        if(!tooltipTitleKey.HasTranslation()) return string.Empty;

        return tooltipTitleKey.Localize();
    }

    public string GetTooltipBody()
    {
        if (!tooltipBodyKey.HasTranslation()) return string.Empty;

        return tooltipBodyKey.Localize();
    }

    public AdditionalTooltipData[] GetAdditionalTooltips()
    {
        return additionalTooltips;
    }

    public bool GetTriggerTooltipsSuppressed()
    {
        return triggerTooltipsSuppressed;
    }

    public bool IsNotificationSuppressed()
    {
        return notificationSuppressed;
    }

    public List<CharacterData> GetParamCharacters()
    {
        return paramCharacters;
    }

    public CharacterSubstitution GetParamCharacterSubstitution()
    {
        return paramCharacterSubstitution;
    }

    public List<RelicEffectCondition> GetEffectConditions()
    {
        return effectConditions;
    }

    public string GetSourceTrait()
    {
        return sourceCardTraitParam;
    }

    public string GetTargetTrait()
    {
        return targetCardTraitParam;
    }

    public List<CardTraitData> GetTraits()
    {
        return traits;
    }

    public List<CardTraitData> GetExcludedTraits()
    {
        return excludedTraits;
    }

    public List<CharacterTriggerData> GetTriggers()
    {
        return triggers;
    }

    public List<CardTriggerType> GetCardTriggers()
    {
        return cardTriggers;
    }


    public CardData GetParamCardData()
    {
        return paramCardData;
    }


    public CardUpgradeData GetParamCardUpgradeData()
    {
        return paramCardUpgradeData;
    }

    public CardUpgradePool GetParamCardUpgradePool()
    {
        return paramCardUpgradePool;
    }

    public CardUpgradeMaskData GetParamCardUpgradeMaskData()
    {
        return paramCardUpgradeMaskData;
    }

    /// <summary>
    /// Adds every character in paramCharacters, then the UnitAfter of each substitution entry,
    /// skipping either source when it is null. Nothing is deduplicated here: with a HashSet, a
    /// character listed in both places ends up once, while with a List it ends up twice.
    /// </summary>
    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        if (paramCharacters != null)
        {
            foreach (var c in paramCharacters)
            {
                collected.Add(c);
            }
        }
        if (paramCharacterSubstitution != null)
        {
            foreach (CharacterSubstitution.Entry s in paramCharacterSubstitution.Entries)
            {
                collected.Add(s.UnitAfter);
            }
        }
    }

    /// <summary>
    /// The Unmodified variants return exactly what the plain getters return, since relic data
    /// carries no modifiers to strip.
    /// </summary>
    public int GetUnmodifiedParamInt()
    {
        return GetParamInt();
    }

    public int GetUnmodifiedParamMinInt()
    {
        return GetParamMinInt();
    }

    public int GetUnmodifiedParamMaxInt()
    {
        return GetParamMaxInt();
    }

    /// <summary>
    /// Delegates to GetParamStatusEffects, so it returns the same stored array reference.
    /// </summary>
    public StatusEffectStackData[] GetParamStatusEffectStackData()
    {
        return GetParamStatusEffects();
    }

    /// <summary>
    /// Constant false: status-effect stack modifiers are never disallowed for relic data.
    /// </summary>
    public bool GetDisallowStatusEffectStackModifiers()
    {
        return false;
    }
}
