/*
 * Holds the runtime copy of one card effect's settings, copied from a CardEffectData by Setup.
 * Setup also creates the concrete ICardEffect named by that data and passes itself to that
 * effect's Setup once every field is filled. Afterwards the effect and other game code read
 * parameters through the getters, and a few setters (target mode, team, subtype, param int, status
 * effects) change this copy without touching the data. Integer parameters pass through
 * GetModifiedParam, which applies either the parent card's permanent and temporary stat modifiers
 * or the save's gold adjustment, depending on the effect's concrete type. Random rolls, tooltip
 * helpers and VFX playback read the same fields.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

public sealed class CardEffectState : ICardEffectDataOrState
{
    /// <summary>
    /// In this class it is read only by GetModifiedParam for the gold adjustment, and it may stay
    /// null because both Setup overloads pass through whatever the caller gives.
    /// </summary>
    public SaveManager SaveManager { get; private set; }

    /// <summary>
    /// Copies every value from cardEffectData into this state. A non-null sourceCardState sets the
    /// source team to Monsters; otherwise sourceTeamType keeps what it held, which lets the
    /// team-based overload set it first. The effect is created by reflection from the type the data
    /// reports, so that type needs a public parameterless constructor.
    /// </summary>
    public void Setup(CardEffectData cardEffectData, CardState sourceCardState = null, SaveManager saveManager = null)
    {
        SaveManager = saveManager;
        sourceCardEffectData = cardEffectData;
        cardState = sourceCardState;
        if (cardState != null)
        {
            sourceTeamType = Team.Type.Monsters;
        }

        var effectStateType = cardEffectData.GetEffectStateType();
        if (effectStateType == null)
        {
            Log.Error(LogGroups.Engine, $"Cannot get CardEffectState with name: '{cardEffectData.GetEffectStateName()}', for CardState: '{sourceCardState?.GetDebugName() ?? "(null)"}' - the CardEffectState class may have been deleted or renamed");
        }

        cardEffect = (ICardEffect)System.Activator.CreateInstance(effectStateType);
        targetMode = cardEffectData.GetTargetMode();
        shouldSuppressPyreRoomFocus = cardEffectData.GetShouldSuppressPyreRoomFocus();
        // Filter entries are appended into this state's own lists, so callers that later edit the
        // returned lists change only this state.
        targetModeStatusEffectsFilter.AddRange(cardEffectData.GetTargetModeStatusEffectsFilter());
        targetModeStatusEffectsExcludedFilter.AddRange(cardEffectData.GetTargetModeStatusEffectsExcludedFilter());
        targetModeHealthFilter = cardEffectData.GetTargetModeHealthFilter();
        targetModeFromData = cardEffectData.GetTargetMode();
        targetIgnoreBosses = cardEffectData.GetTargetIgnoreBosses();
        filterBasedOnMainSubClass = cardEffectData.GetFilterBasedOnMainSubClass();
        copyModifiersFromSource = cardEffectData.GetCopyModifiersFromSource();
        ignoreTemporaryModifiersFromSource = cardEffectData.GetIgnoreTempModifiersFromSource();
        targetTeamType = cardEffectData.GetTargetTeamType();
        targetCharacterSubtype = cardEffectData.GetTargetCharacterSubtype();
        cardEffectData.GetTargetCharacterExcludedSubtypes(targetCharacterExcludedSubtypes);
        targetCardType = cardEffectData.GetTargetCardType();
        targetCardSelectionMode = cardEffectData.GetTargetCardSelectionMode();

        appliedVFX = cardEffectData.GetAppliedVFX();

        shouldTest = cardEffectData.GetShouldTest();
        useIntRange = cardEffectData.GetUseIntRange();
        paramInt = cardEffectData.GetParamInt();
        additionalParamInt = cardEffectData.GetAdditionalParamInt();
        additionalParamInt1 = cardEffectData.GetAdditionalParamInt1();
        paramMinInt = cardEffectData.GetParamMinInt();
        paramMaxInt = cardEffectData.GetParamMaxInt();
        paramMultiplier = cardEffectData.GetParamMultiplier();
        disallowStatusEffectStackModifiers = cardEffectData.GetDisallowStatusEffectStackModifiers();
        useStatusEffectStackMultiplier = cardEffectData.GetUseStatusEffectStackMultiplier();
        statusEffectStackMultiplier = cardEffectData.GetStatusEffectStackMultiplier();
        useHealthMissingStackMultiplier = cardEffectData.GetUseHealthMissingStackMultiplier();
        useMagicPowerMultiplier = cardEffectData.GetUseMagicPowerMultiplier();
        paramStr = cardEffectData.GetParamStr();
        paramBool = cardEffectData.GetParamBool();
        paramBool2 = cardEffectData.GetParamBool2();
        paramBool3 = cardEffectData.GetParamBool3();
        paramFloat = cardEffectData.GetParamFloat();
        paramSubtype = cardEffectData.GetParamSubtype();
        paramTrigger = cardEffectData.GetParamTrigger();
        paramCharacterData = cardEffectData.GetParamCharacterData();
        paramAdditionalCharacterData = cardEffectData.GetParamAdditionalCharacterData();
        // A null pool from the data becomes an empty list, so GetParamCharacterDataPool does not
        // return null after Setup, and copying keeps edits to this list out of the data's list.
        if (cardEffectData.GetParamCharacterDataPool() != null)
        {
            paramCharacterDataPool = new List<CharacterData>(cardEffectData.GetParamCharacterDataPool());
        }
        else
        {
            paramCharacterDataPool = new List<CharacterData>();
        }
        paramRoomData = cardEffectData.GetParamRoomData();
        paramCardPool = cardEffectData.GetParamCardPool();
        paramCardFilter = cardEffectData.GetParamCardFilter();
        paramCardFilterSecondary = cardEffectData.GetParamCardFilterSecondary();
        paramStatusEffects = cardEffectData.GetParamStatusEffects();
        paramCardUpgradeData = cardEffectData.GetParamCardUpgradeData();
        paramCardData = cardEffectData.GetParamCardData();
        paramRelicData = cardEffectData.GetParamRelicData();
        paramRewardData = cardEffectData.GetParamRewardData();
        showPyreNotification = cardEffectData.ShoulShowPyreNotification();
        // The vector's components map to the three game speeds: x to Normal, y to Fast and z to
        // Ultra. For example, (0.2, 0.1, 0.05) gives a 0.1 delay at Fast.
        var paramTimingDelays = cardEffectData.GetParamTimingDelays();
        timingDelays = new Dictionary<SaveManager.GameSpeed, float>
        {
            {SaveManager.GameSpeed.Normal, paramTimingDelays.x},
            {SaveManager.GameSpeed.Fast, paramTimingDelays.y },
            {SaveManager.GameSpeed.Ultra, paramTimingDelays.z }
        };
        hideTooltip = cardEffectData.GetHideTooltip();
        statusEffectTooltipsSuppressed = cardEffectData.GetStatusEffectTooltipsSuppressed();
        foreach (var additionalTooltip in cardEffectData.GetAdditionalTooltips())
        {
            additionalTooltips.Add(additionalTooltip);
        }
        // Runs last so the effect's own Setup can read every value copied above through this
        // state.
        cardEffect.Setup(this);
    }

    /// <summary>
    /// Used when there is no source card. The team is stored first, and the main overload leaves it
    /// alone because it receives a null card state.
    /// </summary>
    public void Setup(CardEffectData cardEffectData, Team.Type sourceTeamType, SaveManager saveManager)
    {
        this.sourceTeamType = sourceTeamType;
        Setup(cardEffectData, null, saveManager);
    }

    /// <summary>
    /// Records the equipment card this effect belongs to; this is separate from the parent card
    /// state that drives modifiers.
    /// </summary>
    public void BindToParentEquipment(CardState equipmentCard) => equipmentCardState = equipmentCard;

    public CardState GetParentEquipment() => equipmentCardState;

    public ICardEffect GetCardEffect()
    {
        return cardEffect;
    }

    public TargetMode GetTargetMode()
    {
        return targetMode;
    }

    public bool GetShouldSuppressPyreRoomFocus() 
    {
        return shouldSuppressPyreRoomFocus;
    }

    /// <summary>
    /// Changes only the working mode; GetTargetModeFromData still returns the value loaded in
    /// Setup.
    /// </summary>
    public void SetTargetMode(TargetMode mode)
    {
        targetMode = mode;
    }

    public List<string> GetTargetModeStatusEffectsFilter()
    {
        return targetModeStatusEffectsFilter;
    }

    public List<string> GetTargetModeStatusEffectsExcludedFilter()
    {
        return targetModeStatusEffectsExcludedFilter;
    }

    public CardEffectData.HealthFilter GetTargetModeHealthFilter()
    {
        return targetModeHealthFilter;
    }
    
    public TargetMode GetTargetModeFromData()
    {
        return targetModeFromData;
    }

    public void SetTargetIgnoreBosses(bool ignoreBosses) => targetIgnoreBosses = ignoreBosses;

    public bool GetTargetIgnoreBosses()
    {
        return targetIgnoreBosses;
    }

    public bool GetFilterBasedOnMainSubClass()
    {
        return filterBasedOnMainSubClass;
    }

    public bool GetCopyModifiersFromSource()
    {
        return copyModifiersFromSource;
    }

    public bool GetIgnoreTempModifiersFromSource()
    {
        return ignoreTemporaryModifiersFromSource;
    }

    public void SetTargetTeamType(Team.Type targetTeamType) => this.targetTeamType = targetTeamType;

    public SubtypeData GetTargetCharacterSubtype()
    {
        return targetCharacterSubtype;
    }

    public void SetTargetCharacterSubtype(SubtypeData subtype) => targetCharacterSubtype = subtype;

    public List<SubtypeData> GetTargetCharacterExcludedSubtypes()
    {
        return targetCharacterExcludedSubtypes;
    }

    public Team.Type GetTargetTeamType() => targetTeamType;

    public CardType GetTargetCardType()
    {
        return targetCardType;
    }

    public CardEffectData.CardSelectionMode GetTargetCardSelectionMode()
    {
        return targetCardSelectionMode;
    }
    
    public VfxAtLoc GetAppliedVFX() => appliedVFX;

    public Team.Type GetSourceTeamType() => sourceTeamType;

    public bool GetShouldTest()
    {
        return shouldTest;
    }

    public bool GetUseIntRange()
    {
        return useIntRange;
    }

    /// <summary>
    /// Without a range, returns the modified param int with no multiplier applied. With a range, it
    /// draws from the battle RNG between the modified min and max, multiplies by paramMultiplier
    /// and floors the product. For example, a roll of 3 with a multiplier of 1.5 gives
    /// FloorToInt(4.5) = 4. Each range call draws a new roll.
    /// </summary>
    public int GetIntInRange()
    {
        if (useIntRange)
        {
            return Mathf.FloorToInt(paramMultiplier * RandomManager.Range(GetParamMinInt(), GetParamMaxInt(), RngId.Battle));
        }

        return GetParamInt();
    }

    /// <summary>
    /// Same as GetIntInRange but uses the raw min, max and int, without card modifiers or gold
    /// adjustment.
    /// </summary>
    public int GetUnmodifiedIntInRange()
    {
        if (useIntRange)
        {
            return Mathf.FloorToInt(paramMultiplier * RandomManager.Range(GetUnmodifiedParamMinInt(),GetUnmodifiedParamMaxInt(), RngId.Battle));
        }
        return GetUnmodifiedParamInt();
    }

    /// <summary>
    /// Rolls with a pooled RNG seeded from rngState instead of RandomManager, so the battle RNG is
    /// not advanced; the pooled RNG is used only inside the using block.
    /// </summary>
    public int GetUnmodifiedIntInRange(Random.State rngState)
    {
        if (useIntRange)
        {
            using (GenericPools.GetHadesRNG(out var rng))
            {
                rng.Init(rngState);
                return Mathf.FloorToInt(paramMultiplier * rng.Range(GetUnmodifiedParamMinInt(), GetUnmodifiedParamMaxInt()));
            }
        }
        return GetUnmodifiedParamInt();
    }

    /// <summary>
    /// Shifts whichever value is active. With a range both ends move, so 2-5 incremented by 3
    /// becomes 5-8; otherwise only paramInt changes. It acts on the raw values, before any
    /// modifiers.
    /// </summary>
    public void IncrementIntOrIntRange(int incrementAmount)
    {
        if (useIntRange)
        {
            paramMinInt += incrementAmount;
            paramMaxInt += incrementAmount;
        }
        else
        {
            paramInt += incrementAmount;
        }
    }

    /// <summary>
    /// Adjusts an integer parameter by the effect's concrete type. Damage and CardEffectNULL apply
    /// the parent card's permanent modifiers and then its temporary ones to the damage stat, and
    /// heal does the same for the heal stat. Gold reward goes through the save's gold adjustment.
    /// Any other type returns the value unchanged. Without a parent card, both modifier sets passed
    /// on are null.
    /// </summary>
    private int GetModifiedParam(int startingParam)
    {
        CardStateModifiers parentModifiers = null;
        CardStateModifiers tempModifiers = null;
        if (GetParentCardState() != null)
        {
            parentModifiers = GetParentCardState()?.GetCardStateModifiers();
            tempModifiers = GetParentCardState()?.GetTemporaryCardStateModifiers();
        }
        
        if (cardEffect is CardEffectDamage)
        {
            startingParam = CardStateModifiers.GetUpgradedStatValue(startingParam, CardStateModifiers.StatType.Damage, parentModifiers);
            startingParam = CardStateModifiers.GetUpgradedStatValue(startingParam, CardStateModifiers.StatType.Damage, tempModifiers);
        }
        else if (cardEffect is CardEffectHeal)
        {
            startingParam = CardStateModifiers.GetUpgradedStatValue(startingParam, CardStateModifiers.StatType.Heal, parentModifiers);
            startingParam = CardStateModifiers.GetUpgradedStatValue(startingParam, CardStateModifiers.StatType.Heal, tempModifiers);
        }
        else if (cardEffect is CardEffectRewardGold)
        {
            // Without a save manager the gold amount is returned unadjusted after a warning, so a
            // shown reward can differ from the adjusted amount.
            if(SaveManager == null)
            {
                Log.Warning(LogGroups.Gameplay, $"Save manager not setup on CardEffectRewardGold, card effect might not show right reward amount.");
                return startingParam;
            }
            startingParam = SaveManager.GetAdjustedGoldAmount(startingParam, true, false);
        }
        // Ensures the card modifiers associated with damage are applied. Applies to spells and basic attack
        else if (cardEffect is CardEffectNULL)
        {
            startingParam = CardStateModifiers.GetUpgradedStatValue(startingParam, CardStateModifiers.StatType.Damage, parentModifiers);
            startingParam = CardStateModifiers.GetUpgradedStatValue(startingParam, CardStateModifiers.StatType.Damage, tempModifiers);
        }
        return startingParam;
    }

    /// <summary>
    /// GetParamInt, GetParamMinInt and GetParamMaxInt return modified values; their Unmodified
    /// counterparts and both additional ints return the stored raw values.
    /// </summary>
    public int GetParamInt() => GetModifiedParam(paramInt);
    public int GetUnmodifiedParamInt() => paramInt;
    public int GetAdditionalParamInt()
    {
        return additionalParamInt;
    }

    public int GetAdditionalParamInt1()
    {
        return additionalParamInt1;
    }

    public int GetParamMinInt() => GetModifiedParam(paramMinInt);

    public int GetUnmodifiedParamMinInt() => paramMinInt;

    public int GetParamMaxInt() => GetModifiedParam(paramMaxInt);

    public int GetUnmodifiedParamMaxInt() => paramMaxInt;

    public float GetParamMultiplier() => paramMultiplier;

    public bool GetDisallowStatusEffectStackModifiers()
    {
        return disallowStatusEffectStackModifiers;
    }

    public bool GetUseStatusEffectStackMultiplier()
    {
        return useStatusEffectStackMultiplier;
    }

    public string GetStatusEffectStackMultiplier()
    {
        return statusEffectStackMultiplier;
    }

    public bool GetUseHealthMissingStackMultiplier()
    {
        return useHealthMissingStackMultiplier;
    }
    
    public bool GetUseMagicPowerMultiplier()
    {
        return useMagicPowerMultiplier;
    }

    /// <summary>
    /// Sets the raw value; GetParamInt still passes it through GetModifiedParam.
    /// </summary>
    public void SetParamInt(int value) => paramInt = value;

    public string GetParamStr() => paramStr;

    public bool GetParamBool() => paramBool;

    public bool GetParamBool2() => paramBool2;

    public bool GetParamBool3() => paramBool3;

    public float GetParamFloat() => paramFloat;

    public SubtypeData GetParamSubtype() => paramSubtype;

    public CharacterTriggerData.Trigger GetParamTrigger() => paramTrigger;

    public CharacterData GetParamCharacterData() => paramCharacterData;
    public CharacterData GetParamAdditionalCharacterData() => paramAdditionalCharacterData;

    public List<CharacterData> GetParamCharacterDataPool() => paramCharacterDataPool;

    public RoomData GetParamRoomData() => paramRoomData;

    public CardPool GetParamCardPool() => paramCardPool;

    public CardUpgradeMaskData GetParamCardFilter() => paramCardFilter;
    public CardUpgradeMaskData GetParamCardFilterSecondary() => paramCardFilterSecondary;

    /// <summary>
    /// Uses this state's own pool and primary filter; the secondary filter is not applied here.
    /// </summary>
    public bool GetFilteredCardListFromPool(RelicManager relicManager, ref List<CardData> toProcessCards)
    {
        return GetFilteredCardListFromPool(paramCardPool,paramCardFilter, relicManager, ref toProcessCards);
    }

    /// <summary>
    /// Appends to toProcessCards each pool card that passes the filter, or every card when the
    /// filter is null, and creates the list if it was null. The list is not cleared first, so the
    /// result is true whenever the list ends up non-empty, counting entries it already held. A null
    /// pool adds nothing.
    /// </summary>
    public static bool GetFilteredCardListFromPool(CardPool paramCardPool, CardUpgradeMaskData paramCardFilter, RelicManager relicManager, ref List<CardData> toProcessCards)
    {
        toProcessCards = toProcessCards ?? new List<CardData>();
        if (paramCardPool != null)
        {
            for (int cardIndex = 0; cardIndex < paramCardPool.GetNumCards(); cardIndex++)
            {
                var card = paramCardPool.GetCardAtIndex(cardIndex);
                if (paramCardFilter == null)
                {
                    toProcessCards.Add(card);
                } else if (paramCardFilter.FilterCard(card, relicManager))
                {
                    toProcessCards.Add(card);
                }
            }
        }
        return toProcessCards.Count > 0;
    }

    /// <summary>
    /// Returns 0 instead of failing when the array is null.
    /// </summary>
    public int GetParamStatusEffectsCount()
    {
        if (paramStatusEffects == null)
        {
            return 0;
        }

        return paramStatusEffects.Length;
    }

    public CardState GetParentCardState()
    {
        return cardState;
    }

    public StatusEffectStackData[] GetParamStatusEffectStackData() => paramStatusEffects;

    public void SetParamStatusEffects(StatusEffectStackData[] statusEffects) => paramStatusEffects = statusEffects;

    /// <summary>
    /// When the data disallows stack modifiers, the raw array is returned as is. Otherwise
    /// GameEffectHelper computes the modified stacks from the raw array, the target character and
    /// this state's parent card.
    /// </summary>
    public StatusEffectStackData[] GetParamStatusEffectStackDataModified(RelicManager relicManager, CharacterState onCharacter, CardState cardContext, bool includeAdders = true, bool applyDuality = false)
    {
        bool disallowStackModifiers = GetDisallowStatusEffectStackModifiers();
        if (disallowStackModifiers)
        {
            return paramStatusEffects;
        }
        return GameEffectHelper.GetParamStatusEffectStackDataModified(paramStatusEffects, onCharacter, cardState, relicManager, includeAdders, applyDuality);
    }

    /// <summary>
    /// Valid only with exactly one status effect; any other length logs an error and returns null.
    /// </summary>
    public StatusEffectStackData GetParamStatusStack()
    {
        if (paramStatusEffects.Length != 1)
        {
            Log.Error(LogGroups.Gameplay, "Improper use of accessing status ID, there are multiple param status IDs.");
            return null;
        }
        return paramStatusEffects[0];
    }
    public CardUpgradeData GetParamCardUpgradeData() => paramCardUpgradeData;

    public CardData GetParamCardData() => paramCardData;

    public RelicData GetParamRelicData() => paramRelicData;
    public GrantableRewardData GetParamRewardData() => paramRewardData;

    public Sprite GetSprite()
    {
        return paramCharacterData != null ? paramCharacterData.GetSprite() : null;
    }

    /// <summary>
    /// Picks range text or single-value text to match the mode GetIntInRange uses.
    /// </summary>
    public string ToStringIntOrIntRange(bool absoluteValue = false)
    {
        if (useIntRange)
        {
            return ToStringParamIntRange(absoluteValue);
        }
        return ToStringParamInt(absoluteValue);
    }

    /// <summary>
    /// Formats the raw paramInt, so card modifiers are not shown. With absoluteValue, -3 becomes
    /// "3".
    /// </summary>
    public string ToStringParamInt(bool absoluteValue = false)
    {
        if (absoluteValue)
        {
            return Mathf.Abs(paramInt).ToString();
        }
        return paramInt.ToString();
    }

    /// <summary>
    /// Shows the modified min and max, each multiplied and floored. For example, min 2, max 4 and a
    /// multiplier of 1.5 give "3-6"; absoluteValue drops the signs.
    /// </summary>
    public string ToStringParamIntRange(bool absoluteValue = false)
    {
        int minParamInt = Mathf.FloorToInt(paramMultiplier * GetParamMinInt());
        int minMaxInt = Mathf.FloorToInt(paramMultiplier * GetParamMaxInt());
        if (absoluteValue)
        {
            return $"{Mathf.Abs(minParamInt)}-{Mathf.Abs(minMaxInt)}";
        }

        return $"{minParamInt}-{minMaxInt}";
    }

    /// <summary>
    /// Character data that can attack takes priority and reports its attack damage clamped at 0.
    /// Otherwise a damage effect reports GetIntInRange, which rolls anew when a range is used, and
    /// anything else reports 0.
    /// </summary>
    public float GetDamage()
    {
        if (paramCharacterData != null && paramCharacterData.GetCanAttack())
        {
            return Mathf.Max(paramCharacterData.GetAttackDamage(), 0);
        }

        if (cardEffect is CardEffectDamage)
        {
            return GetIntInRange();
        }

        return 0;
    }

    public CardEffectData GetSourceCardEffectData()
    {
        return sourceCardEffectData;
    }

    public bool GetShouldOverrideTriggerUI()
    {
        return shouldOverrideTriggerUI;
    }

    public void SetShouldOverrideTriggerUI(bool value)
    {
        shouldOverrideTriggerUI = value;
    }

    /// <summary>
    /// Matches by class name, so callers pass the effect's type name; only the enchant and despawn
    /// effects return true.
    /// </summary>
    public static bool ShouldOverrideTriggerUI(string cardEffectName)
    {
        return cardEffectName switch {
            nameof(CardEffectEnchant) => true,
            (nameof(CardEffectDespawnCharacter)) => true,
            _ => false
        };
    }

    public bool GetShouldDisableTriggerTooltip() => shouldDisableTriggerTooltip;

    public void SetShouldDisableTriggerTooltip(bool value) => shouldDisableTriggerTooltip = value;

    public string GetCardText(RelicManager relicManager = null)
    {
        return cardEffect.GetCardText(this, relicManager);
    }

    public string GetDescriptionAsTrait()
    {
        return cardEffect.GetDescriptionAsTrait(this);
    }

    public void GetTooltipsStatusList(ref List<string> outStatusIdList)
    {
        cardEffect.GetTooltipsStatusList(this, ref outStatusIdList);
    }
    /// <summary>
    /// One-way; nothing in this class clears the flag again.
    /// </summary>
    public void SetIgnoreDropLocation() => willIgnoreDropLocation = true;

    public bool GetIgnoreDropLocation() => willIgnoreDropLocation;

    /// <summary>
    /// Returns 0 for any speed other than the three filled in Setup.
    /// </summary>
    public float GetTimingDelay(SaveManager.GameSpeed gameSpeed)
    {
        if (timingDelays.TryGetValue(gameSpeed, out float result))
        {
            return result;
        }

        return 0;
    }

    public bool ShoulShowPyreNotification() => showPyreNotification;

    public bool GetHideTooltip() => hideTooltip;

    public bool GetStatusEffectTooltipsSuppressed() => statusEffectTooltipsSuppressed;

    public List<AdditionalTooltipData> GetAdditionalTooltips() => additionalTooltips;

    /// <summary>
    /// Offers a card only when the pool holds exactly one card and that card's ID differs from the
    /// parent card's ID, so a card does not point to itself; otherwise returns null.
    /// </summary>
    public CardData GetGeneratedCardDataForTooltip()
    {
        if (paramCardPool != null && paramCardPool.GetNumCards() == 1)
        {
            var card = paramCardPool.GetCardAtIndex(0);

            if (card.GetID() != cardState?.GetID())
            {
                return card;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the CardState once and caches it. A null result is not cached, so the check runs
    /// again on the next call.
    /// </summary>
    public CardState GetGeneratedCardStateForTooltip() 
    {
        if (generatedCardStateForTooltip == null)
        {
            var card = GetGeneratedCardDataForTooltip();

            if (card != null)
            {
                generatedCardStateForTooltip = new(card, null);
            }
        }

        return generatedCardStateForTooltip;
    }

    public bool HasRandomTarget(CombatManager combatManager)
    {
        return cardEffect.HasRandomTarget(this, combatManager);
    }

    /// <summary>
    /// Plays the data's self VFX first, then the applied VFX. The self VFX goes on one character:
    /// selfTarget, else the activating character, else the only target when there is exactly one.
    /// If its spawn location is the room instead, it goes on the room. The applied VFX plays on
    /// each target that passes the effect's TestEffectOnTarget, or on the room. Only the applied
    /// VFX sets the return value, which is true when at least one showing succeeded. Preview mode
    /// plays nothing and returns false.
    /// </summary>
    public bool PlayEffectVfx(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, RoomState roomState, GameVFXManager vfxManager, bool previewMode)
    {
        // We don't play vfx for previews.
        if (previewMode)
        {
            return false;
        }
        
        var appliedSelfVfx = sourceCardEffectData.GetAppliedToSelfVFX();
        // A spawn location with the Character attribute takes the character path even if it also
        // has Room.
        if (appliedSelfVfx != null && appliedSelfVfx.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Character))
        {
            var target = cardEffectParams.selfTarget ?? cardEffectParams.characterThatActivatedAbility;
            if (target == null && cardEffectParams.targets != null && cardEffectParams.targets.Count == 1)
            {
                target = cardEffectParams.targets[0];
            }
            target?.GetCharacterUI().ShowEffectVFX(target, appliedSelfVfx, 0);
        } else if (appliedSelfVfx != null && appliedSelfVfx.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Room) && roomState != null)
        {
            roomState.ShowEffectVFX(vfxManager, appliedSelfVfx);
        }
        
        var appliedVfx = GetAppliedVFX();
        bool didPlayEffect = false;
        if (appliedVfx != null && appliedVfx.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Character) && cardEffectParams.targets != null)
        {
            foreach (var target in cardEffectParams.targets)
            {
                if (cardEffect.TestEffectOnTarget(this, cardEffectParams, target, coreGameManagers))
                {
                    bool thisTargetPlayedEffect = target.GetCharacterUI().ShowEffectVFX(target, appliedVfx, cardEffectParams.appliedVfxId, CharacterUI.EffectVfxReason.AppliedVfx);
                    didPlayEffect |= thisTargetPlayedEffect;
                }
            }
        }
        else if (appliedVfx != null && appliedVfx.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Room) && roomState != null)
        {
            didPlayEffect = roomState.ShowEffectVFX(vfxManager, appliedVfx);
        }

        return didPlayEffect;
    }
    
    /// <summary>
    /// Reads the head start from the VFXData component on the applied VFX's single prefab,
    /// returning 0 when the VFX, the prefab or the component is missing.
    /// </summary>
    public float GetCardPlayedFXHeadStart()
    {
        return GetAppliedVFX()?.GetVfxPrefabSingle()
            .OrNull()
            ?.GetComponent<VFXData>()
            .OrNull()
            ?.GetCardPlayedFXHeadStart() ?? 0f;
    }
    
    /// <summary>
    /// Delegates to the effect so logs show the effect's own text, falling back to the default text
    /// before Setup has created it.
    /// </summary>
    public override string ToString()
    {
        if (cardEffect == null)
        {
            return base.ToString();
        }
        return cardEffect.ToString();
    }

    /// <summary>
    /// Created in Setup from the data's effect type; null until then.
    /// </summary>
    private ICardEffect cardEffect;
    private TargetMode targetMode;
    private bool shouldSuppressPyreRoomFocus;
    private List<string> targetModeStatusEffectsFilter = new List<string>();
    private List<string> targetModeStatusEffectsExcludedFilter = new List<string>();
    private CardEffectData.HealthFilter targetModeHealthFilter;
    /// <summary>
    /// Target mode as loaded from the data; unlike targetMode it has no setter.
    /// </summary>
    private TargetMode targetModeFromData;
    private bool targetIgnoreBosses;
    private bool filterBasedOnMainSubClass;
    private bool copyModifiersFromSource;
    private bool ignoreTemporaryModifiersFromSource;
    private Team.Type targetTeamType;
    private SubtypeData targetCharacterSubtype = SubtypeData.None;
    private List<SubtypeData> targetCharacterExcludedSubtypes = new List<SubtypeData>();
    private CardType targetCardType;
    private CardEffectData.CardSelectionMode targetCardSelectionMode;
    private VfxAtLoc appliedVFX;
    private bool shouldTest;
    private bool useIntRange = false;
    private bool shouldOverrideTriggerUI = false;
    private bool shouldDisableTriggerTooltip = false;
    private int paramInt;
    private int additionalParamInt;
    private int additionalParamInt1;
    private int paramMinInt;
    private int paramMaxInt;
    private float paramMultiplier;
    private bool disallowStatusEffectStackModifiers;
    private bool useStatusEffectStackMultiplier;
    private string statusEffectStackMultiplier = string.Empty;
    private bool useHealthMissingStackMultiplier;
    private bool useMagicPowerMultiplier;
    private string paramStr = string.Empty;
    private bool paramBool;
    private bool paramBool2;
    private bool paramBool3;
    private float paramFloat;
    private SubtypeData paramSubtype = SubtypeData.None;
    private CharacterTriggerData.Trigger paramTrigger;
    private CharacterData paramCharacterData;
    private CharacterData paramAdditionalCharacterData;
    private List<CharacterData> paramCharacterDataPool = new List<CharacterData>();
    private RoomData paramRoomData;
    private CardPool paramCardPool;
    private CardUpgradeMaskData paramCardFilter;
    private CardUpgradeMaskData paramCardFilterSecondary;
    private StatusEffectStackData[] paramStatusEffects = System.Array.Empty<StatusEffectStackData>();
    private CardUpgradeData paramCardUpgradeData;
    private CardData paramCardData;
    private RelicData paramRelicData;
    private GrantableRewardData paramRewardData;
    private CardEffectData sourceCardEffectData;
    /// <summary>
    /// Parent card; null when set up from a team, in which case GetModifiedParam passes null
    /// modifier sets.
    /// </summary>
    private CardState cardState;
    /// <summary>
    /// Set only by BindToParentEquipment.
    /// </summary>
    private CardState equipmentCardState;
    private Team.Type sourceTeamType;
    private bool willIgnoreDropLocation;
    private bool showPyreNotification;
    private bool hideTooltip;
    private bool statusEffectTooltipsSuppressed;
    /// <summary>
    /// Replaced by a filled dictionary in Setup.
    /// </summary>
    private Dictionary<SaveManager.GameSpeed, float> timingDelays = new Dictionary<SaveManager.GameSpeed, float>();
    private List<AdditionalTooltipData> additionalTooltips = new List<AdditionalTooltipData>();
    /// <summary>
    /// Lazy cache for GetGeneratedCardStateForTooltip.
    /// </summary>
    private CardState generatedCardStateForTooltip;
}
