/*
 * Runtime state for one card, built from static card data: Setup caches the data's fields, creates
 * trait, effect and trigger states, and replays the upgrades held in a permanent and a temporary
 * modifier set. Trait queries read combinedTraits. RefreshCombinedCardTraits rebuilds it from base
 * traits, temporary traits, trait replacements and temporary upgrade traits whenever a dirty flag
 * or either modifier set's counter has changed. Stats such as cost, health, size and attack start
 * from card or spawned-character data and pass through upgrade stat modifiers. Body text and
 * damage text are regenerated after upgrades change and cached in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Febucci.UI;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using UnityEngine;
using static LansaLix.Logging.Log;

[Serializable]
public sealed partial class CardState : ILocalizationEffectPower, IFromFileLoadable, ICardDataAccessible
{
    /// <summary>
    /// Kept in CurrentDisabledReason; IsCurrentlyDisabled treats every value other than NONE as
    /// disabled, so NONE must remain the "not disabled" value.
    /// </summary>
    public enum UpgradeDisabledReason
    {
        NONE,
        CardType,
        NoSlots,
        NotEligible,
        AnimationActive,
        DoesNotApplyStatusEffects
    }

    /// <summary>
    /// Shared sentinel that never runs Setup: its type is Invalid, its asset name is NameNone and
    /// its lists start empty. Every use of CardState.None refers to this one object, so changes
    /// made through it are seen by all users.
    /// </summary>
    public static readonly CardState None = new CardState { cardType = CardType.Invalid };
    public static readonly string NameNone = "(None)";

    /// <summary>
    /// Bounds used by GetCost, both right after room modifiers are added and on the final value. A
    /// computed cost of 120 comes back as 99, and a computed cost of -3 comes back as 0.
    /// </summary>
    public const int CostFloor = 0;
    public const int CostCeiling = 99;
    public const int HealFloor = 0;
    
    /// <summary>
    /// Only the fields marked SerializeField are saved with the object: the data id, the purified
    /// and event-cache flags, and cardModifiers. The other cached fields below are refilled from
    /// card data by Setup.
    /// </summary>
    [SerializeField, HideInInspector] private string cardDataID = string.Empty;

    /// <summary>
    /// Set by Setup. A purified card keeps only spawn-monster effects and gets no base or merged
    /// traits, no card or effect triggers and no override description. Its effect text is blank,
    /// and status, graft and moon-phase lookups skip the spawned character's data.
    /// </summary>
    [SerializeField, HideInInspector] private bool purified;

    // Is this copy a cached card only
    [SerializeField, HideInInspector] private bool isEventCachedCard;

    [SerializeField, HideInInspector] private bool isEventCachedCardDuplicate;

    // Card Upgrade
    [SerializeField, HideInInspector] private CardStateModifiers cardModifiers = new CardStateModifiers();
    /// <summary>
    /// Temporary counterpart to cardModifiers. It is not serialized, and
    /// ResetTemporaryCardModifiers replaces it with a fresh instance. It holds upgrades that
    /// OnCardDiscarded may strip and the traits added by AddTemporaryTrait. Most stat getters pass
    /// values through both modifier sets.
    /// </summary>
    private CardStateModifiers temporaryCardModifiers = new CardStateModifiers();
    public UpgradeDisabledReason CurrentDisabledReason { get; set; } = UpgradeDisabledReason.NONE;
    public bool IsCurrentlyDisabled() => CurrentDisabledReason != UpgradeDisabledReason.NONE;

    // Cached card data
    private CardType cardType = CardType.Invalid;
    private string titleKey = string.Empty;
    private string assetName = NameNone;
    /// <summary>
    /// Base cost from card data. GetCost and GetCostWithoutTraits start from it, and cost-modifying
    /// effects receive it alongside the running total so they can work from the unmodified value.
    /// </summary>
    private int cost;
    private string cardText = string.Empty;
    private string damageText = string.Empty;
    private string overrideDescriptionKey = string.Empty;
    private CardData.CostType costType;
    /// <summary>
    /// Raised by IncrementPlayCount and zeroed only by ResetPlayCount; Setup leaves it unchanged,
    /// so a reused instance keeps its count.
    /// </summary>
    private int scenarioPlayCount;

    // Card Art
    private Sprite sprite = null;
    private GameObject cardArtPrefabVariant = null;
    private GameObject specialEdgeVfxPrefab = null;
    private CollectableRarity rarityType;
    private string linkedClassID = string.Empty;
    private ClassCardStyle classStyle = ClassCardStyle.None;
    private int unlockLevel = 0;
    private string masteryCardDataID = string.Empty;
    private bool targetsRoom;
    private bool targetless;
    private RoomTargetPos roomKeyboardDefaultTargetPos;
    private List<CardData> sharedMasteryCards = new List<CardData>();
    /// <summary>
    /// Language that was current when GenerateCardBodyText last ran.
    /// RefreshCardBodyTextLocalization compares it with the current language to decide whether
    /// cardText must be rebuilt.
    /// </summary>
    private string lastUpdateCardTextLanguage = string.Empty;
    private CardInitialKeyboardTarget initialKeyboardTarget = CardInitialKeyboardTarget.None;
    private bool isUnitAbility = false;
    private bool isRoomAbility = false;
    /// <summary>
    /// Together with the two counters below, decides whether RefreshCombinedCardTraits may skip its
    /// rebuild. A rebuild happens when this flag is set, or when either modifier set's
    /// CombinedTraitsDirtyCount differs from the value recorded at the last rebuild.
    /// </summary>
    private bool refreshCombinedTraitsDirty = true;
    /// <summary>
    /// Flag and pile pair set by SetRemoveFromStandByPileOverride and cleared by
    /// ClearRemoveFromStandByPileOverride or ResetTemporaryCardModifiers. The pile value only
    /// matters while the flag is true.
    /// </summary>
    private bool useRemoveFromStandByPileOverride = false;
    private CardPile removeFromStandByPileOverride = CardPile.None;
    private int refreshCombinedTraitsCardModifiersDirtyCount = 0;
    private int refreshCombinedTraitsTempCardModifiersDirtyCount = 0;
    /// <summary>
    /// Scratch list reused by GenerateTraitAndStatusEffectText. It is cleared and refilled on each
    /// call, so its contents only hold during that call.
    /// </summary>
    private List<CardTraitTextInfo> combinedCollectedCardTraitTextInfos = new List<CardTraitTextInfo>();
    /// <summary>
    /// Taken from a CoreSoundEffectHolder on the card art prefab during Setup. It stays null when
    /// there is no prefab or the prefab has no holder.
    /// </summary>
    private CoreSoundEffectData soundEffectData = null;
    private int lastPlayedCost = 0;
    private int lastForgedAmount = 0;
    private CharacterState equippedCharacter;
    private CardState clonedFromParent = null;
    /// <summary>
    /// Base traits from card data, merged cards and permanent upgrades, kept in position order.
    /// Removed or suppressed entries can be CardTraitDummy placeholders, so the indexes of the
    /// traits that follow stay stable.
    /// </summary>
    private List<CardTraitState> traits = new List<CardTraitState>();
    private List<CardEffectState> effects = new List<CardEffectState>();
    private List<CharacterTriggerData> effectTriggers = new List<CharacterTriggerData>();
    private List<CardUpgradeData> startingUpgrades = new List<CardUpgradeData>();
    /// <summary>
    /// Triggers from card data and merge cards. Triggers contributed by upgrades go in
    /// upgradeTriggers, where they are added and removed as upgrades come and go. Enumeration and
    /// GetTriggers visit this list first and upgradeTriggers second.
    /// </summary>
    private List<CardTriggerEffectState> triggers = new List<CardTriggerEffectState>();
    private List<CardTriggerEffectState> upgradeTriggers = new List<CardTriggerEffectState>();
    /// <summary>
    /// List that trait queries read: base traits, temporary traits and traits from temporary
    /// upgrades, after replacements and the Exhaust/SelfPurge rules. RefreshCombinedCardTraits
    /// rebuilds it, and AddTrait, RemoveTrait and the temporary-trait methods also edit it in place
    /// between rebuilds.
    /// </summary>
    private List<CardTraitState> combinedTraits = new List<CardTraitState>();
    private string artistAttribution = string.Empty;

    /// <summary>
    /// Snapshot of the heroes and monsters in the room where the card was played.
    /// CacheRoomStateCharactersAtTimeOfCardPlay fills it, and CharacterInRoomAtTimeOfCardPlay reads
    /// it.
    /// </summary>
    private WeakRefList<CharacterState> charactersInRoomAtTimeOfCardPlay = new WeakRefList<CharacterState>();

    // Card Lore
    private List<string> cardLoreTooltipKeys = new List<string>();

    public CharacterState EquippedCharacter => equippedCharacter;

    /// <summary>
    /// Leaves the state unset, with type Invalid and empty lists. Callers that need a working card
    /// call Setup afterwards, as TryGetGraftedEquipment does.
    /// </summary>
    public CardState()
    {
    }

    /// <summary>
    /// Same as constructing an empty state and calling Setup with these arguments.
    /// </summary>
    public CardState(CardData cardData, SaveManager saveManager, bool setupStartingUpgrades = true, bool setPurified = false)
    {
        Setup(cardData, saveManager, setupStartingUpgrades, setPurified);
    }

    /// <summary>
    /// Re-initializes from card data. It clears the trait, effect and trigger lists but keeps both
    /// modifier objects, so upgrades already stored on them are replayed. The order matters: merge,
    /// graft and boxed states are prepared before traits and effects read merged data, upgrades are
    /// applied after base traits so stacking modes find existing traits, and text is built last
    /// from the finished state.
    /// </summary>
    public void Setup(CardData setCardData, SaveManager saveManager, bool setupStartingUpgrades = true, bool setPurified = false)
    {
        cardDataID = setCardData.GetID();
        purified = setPurified;
        titleKey = setCardData.GetNameKey();
        assetName = setCardData.GetAssetKey();
        cost = setCardData.GetCost();
        costType = setCardData.GetCostType();
        // The override description replaces most effect text later on, so a purified card drops it
        // and shows no effect text at all.
        overrideDescriptionKey = !purified ? setCardData.GetOverrideDescriptionKey() : string.Empty;
        cardType = setCardData.GetCardType();
        targetsRoom = setCardData.GetTargetsRoom();
        targetless = setCardData.GetTargetless();
        roomKeyboardDefaultTargetPos = setCardData.GetRoomKeyboardDefaultTargetPos();
        setCardData.GetCardArtPrefabVariant(out cardArtPrefabVariant);
        setCardData.GetSpecialEdgeVfxPrefab(out specialEdgeVfxPrefab);
        sprite = setCardData.GetSprite();
        rarityType = setCardData.GetRarity();
        initialKeyboardTarget = setCardData.GetInitialKeyboardTarget();
        isUnitAbility = setCardData.IsUnitAbility();
        isRoomAbility = setCardData.IsRoomAbility();
        classStyle = setCardData.GetLinkedClass()?.GetCardStyle() ?? ClassCardStyle.None;
        linkedClassID = setCardData.GetLinkedClassID();
        unlockLevel = setCardData.GetUnlockLevel();
        masteryCardDataID = setCardData.GetMasteryCardDataID();
        // Copied into a new list, so adding to or removing from this list does not change the card
        // data's own list.
        sharedMasteryCards = new List<CardData>(setCardData.GetSharedMasteryCards());
        artistAttribution = setCardData.GetArtistAttribution();
        // Clearing lets Setup run again on a reused instance without duplicating entries;
        // effectTriggers and cardLoreTooltipKeys are replaced by assignment instead.
        traits.Clear();
        effects.Clear();
        triggers.Clear();
        startingUpgrades.Clear();
        upgradeTriggers.Clear();
        combinedTraits.Clear();

        // Forces the next trait query to rebuild combinedTraits even when neither modifier counter
        // has moved.
        refreshCombinedTraitsDirty = true;
        
        // Prepares the merged, grafted and boxed card states stored on the permanent modifiers.
        // The purified flag is passed through, and later steps read merged traits, effects and
        // triggers from these states.
        cardModifiers.SetupMergeCardStates(saveManager, purified);
        cardModifiers.SetupGraftedCardStates(saveManager, purified);
        cardModifiers.SetupBoxedCardStates(saveManager, purified);

        // Skips both the card's own traits and merged traits, because SetupTraits adds the two
        // together.
        if (!purified)
            SetupTraits(setCardData, saveManager);

        // Adds this card's effects and then every merge-card effect. For purified cards only
        // spawn-monster effects are kept from the card data.
        SetupEffects(setCardData, saveManager, purified);

        if (!purified)
        {
            // Holds the card data's list itself; GetEffectTriggers hands it back unchanged.
            effectTriggers = setCardData.GetEffectTriggers();
            SetupTriggers(setCardData.GetCardTriggers(), triggers, saveManager);
        }
        // Merge-card triggers are added even for purified cards, after the card's own triggers.
        SetupTriggers(cardModifiers.GetMergeCardTriggers(saveManager), triggers, saveManager);

        // Replays the trait changes and triggers of every permanent upgrade already stored. Then,
        // if requested, it builds each of the card data's starting upgrades and applies it as a
        // permanent upgrade with the animation skipped.
        SetupCardModifierUpgrades(cardModifiers, setCardData, setupStartingUpgrades, saveManager);
        // No card data is passed, so only the temporary upgrades already present are replayed and
        // no starting upgrades are added.
        SetupCardModifierUpgrades(temporaryCardModifiers);

        // Text comes last because it reads traits, effects, triggers and upgrades that the steps
        // above just built.
        UpdateCardBodyText(saveManager);
        UpdateDamageText();

        cardLoreTooltipKeys = setCardData.GetCardLoreTooltipKeys();

        if (cardArtPrefabVariant != null)
        {
            var soundHolder = cardArtPrefabVariant.GetComponent<CoreSoundEffectHolder>();
            if (soundHolder != null)
            {
                soundEffectData = soundHolder.SoundEffectData;
            }
        }

        // Logs an error, but does not throw, when the card data produced an Invalid type.
        TestValidity();
    }

    public bool IsEventCachedCard => isEventCachedCard;
    public void SetIsEventCachedCard(bool setIsEventCachedCard)
    {
        isEventCachedCard = setIsEventCachedCard;
    }

    public bool IsEventCachedCardDuplicate => isEventCachedCardDuplicate;
    public void SetIsEventCachedCardDuplicate(bool setIsEventCachedCardDuplicate)
    {
        isEventCachedCardDuplicate = setIsEventCachedCardDuplicate;
    }

    public bool IsPurified => purified;

    public void SetClonedFromParent(CardState parent)
    {
        clonedFromParent = parent;
    }

    public CardState GetClonedFromParent()
    {
        return clonedFromParent;
    }
    
    // save file access
    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        // Only the stored modifiers are loaded here; everything else comes from Setup with the
        // card data.
        var success = cardModifiers.LoadFromFile(allGameData, saveManager);
        return success;
    }

    // card save file card upgrades
    public void CopyPermanentUpgrades(CardStateModifiers srcMods, AllGameData allGameData, SaveManager saveManager, List<string> ignoreUpgrades = null)
    {
        srcMods.CopyUpgradesTo(cardModifiers, allGameData, ignoreUpgrades);
        foreach (var upgrade in srcMods.GetCardUpgrades())
        {
            var cardUpgradeDataId = upgrade.GetCardUpgradeDataId();
            if (ignoreUpgrades == null || !ignoreUpgrades.Contains(cardUpgradeDataId))
            {
                RemoveRelevantUpgrades(upgrade, cardModifiers);
                SetupTraitUpgrades(upgrade);
                SetupTriggers(upgrade.GetCardTriggerUpgrades(), upgradeTriggers, saveManager);
            }
        }

        SetupMergeCards(srcMods, saveManager);
        UpdateCardBodyText(saveManager);
    }

    /// <summary>
    /// Only upgrade triggers are installed here. The trait upgrades held by temporary modifiers are
    /// read from temporaryCardModifiers when RefreshCombinedCardTraits builds combinedTraits.
    /// </summary>
    public void CopyTemporaryUpgrades(CardStateModifiers srcMods, AllGameData allGameData, SaveManager saveManager, List<string> ignoreUpgrades = null)
    {
        srcMods.CopyUpgradesTo(temporaryCardModifiers, allGameData, ignoreUpgrades);
        foreach (var upgrade in srcMods.GetCardUpgrades())
        {
            var cardUpgradeDataId = upgrade.GetCardUpgradeDataId();
            if (ignoreUpgrades == null || !ignoreUpgrades.Contains(cardUpgradeDataId))
            {
                SetupTriggers(upgrade.GetCardTriggerUpgrades(), upgradeTriggers, saveManager);
            }
        }

        UpdateCardBodyText();
    }

    /// <summary>
    /// We want to see if we should highlight an entire upgrade that gets applied. Duality
    /// status effect triggers happen when the effect is finished processing. Track whether
    /// Duality is currently on the card and inform the highlight logic so we can show
    /// generally if things will go differently due to the Duality status effect.
    /// </summary>
    public bool HasDualityStatusEffect()
    {
        // Reads the status list without duality doubling. It returns false for cards that are
        // neither equipment nor spawners with character data, because TryGetStatusEffects reports
        // nothing for them.
        using var _ = GenericPools.GetList(out List<StatusEffectStackData> cardStatusEffects);
        if (!TryGetStatusEffects(cardStatusEffects)) return false;
        foreach (var statusEffect in cardStatusEffects)
        {
            if (statusEffect.statusId == "duality") return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the merged trait only when no base trait has the same state name, so merging several
    /// cards does not duplicate a trait. Temporary traits are not consulted.
    /// </summary>
    public void AddMergedTrait(CardTraitData traitData)
    {
        var existingTrait = traits.Find((CardTraitState state) => { return state.GetCardTraitData()?.GetTraitStateName() == traitData.GetTraitStateName(); });
        if (existingTrait == null)
            AddTrait(traitData);
    }

    /// <summary>
    /// If an upgrade in either modifier set removes this trait type, a CardTraitDummy goes in
    /// instead and the method returns false, so later traits keep their positions. An
    /// insertPosition past the end of either list appends. With three base traits, position 5
    /// appends and position 2 inserts before the third trait. The same state object goes into both
    /// lists.
    /// </summary>
    public bool AddTrait(CardTraitData traitData, int? insertPosition = null)
    {
        bool removedTrait = false;
        CardTraitState cardTraitState;
        Type traitType = TypeNameCache.GetType(traitData.GetTraitStateName());
        if (IsUpgradeRemovedTrait(traitType, cardModifiers) || IsUpgradeRemovedTrait(traitType, temporaryCardModifiers))
        {
            // just insert a dummy trait so that things positioned by index in the list work as intended
            cardTraitState = new CardTraitDummy();
            removedTrait = true;
        }
        else
        {
            cardTraitState = GetNewCardTraitState(traitData, false);
        }
        if (insertPosition == null || traits.Count < insertPosition || combinedTraits.Count < insertPosition)
        {
            traits.Add(cardTraitState);
            combinedTraits.Add(cardTraitState);
        }
        else
        {
            traits.Insert((int)insertPosition, cardTraitState);
            combinedTraits.Insert((int)insertPosition, cardTraitState);
        }
        refreshCombinedTraitsDirty = true;
        return !removedTrait;
    }

    /// <summary>
    /// Removes only the first removable trait with this name from each of traits and
    /// combinedTraits. In traits a CardTraitDummy takes its index unless replaceWithDummyTrait is
    /// false. The loops stop right after removing, so the lists are not enumerated after being
    /// changed. Returns true if either list lost an entry.
    /// </summary>
    private bool RemoveTrait(string traitStateName, bool replaceWithDummyTrait = true)
    {
        var didRemove = false;
        for (int i = 0; i < traits.Count; i++)
        {
            if (traits[i].GetTraitStateName() == traitStateName && traits[i].GetTraitIsRemovable())
            {
                traits.RemoveAt(i);
                if (replaceWithDummyTrait)
                    traits.Insert(i, new CardTraitDummy());
                didRemove = true;
                break;
            }
        }
        foreach (var combinedTrait in combinedTraits)
        {
            if (combinedTrait.GetTraitStateName() == traitStateName && combinedTrait.GetTraitIsRemovable())
            {
                combinedTraits.Remove(combinedTrait);
                didRemove = true;
                break;
            }
        }

        refreshCombinedTraitsDirty = true;
        return didRemove;
    }

    /// <summary>
    /// Unless ignoreUpgrade is set, nothing happens when any upgrade removes this trait type. The
    /// new state is stored in the temporary modifiers and also appended straight to combinedTraits,
    /// so it shows without a rebuild. OnTraitAdded runs last, once the trait is in place.
    /// </summary>
    public void AddTemporaryTrait(CardTraitData traitData, ICoreGameManagers coreGameManagers, bool ignoreUpgrade = false)
    {
        Type traitType = TypeNameCache.GetType(traitData.GetTraitStateName());
        if (!ignoreUpgrade)
        {
            if (IsUpgradeRemovedTrait(traitType, cardModifiers) || IsUpgradeRemovedTrait(traitType, temporaryCardModifiers))
            return;
        }

        var newCardTraitState = GetNewCardTraitState(traitData);
        temporaryCardModifiers.AddTemporaryTrait(newCardTraitState);
        combinedTraits.Add(newCardTraitState);
        newCardTraitState.OnTraitAdded(this, coreGameManagers);

    }

    /// <summary>
    /// Matches are collected first because removing while enumerating the temporary list would
    /// break the loop. Every temporary trait whose exact runtime type equals the data's trait type
    /// is removed, not just the first.
    /// </summary>
    public void RemoveTemporaryTrait(CardTraitData traitData)
    {
        List<CardTraitState> toRemove = new List<CardTraitState>();

        foreach (var cardTraitState in temporaryCardModifiers.GetTemporaryTraits())
        {
            if (TypeNameCache.GetType(traitData.GetTraitStateName()) == cardTraitState.GetType())
            {
                toRemove.Add(cardTraitState);
            }
        }

        foreach (var cardTraitState in toRemove)
        {
            RemoveTemporaryTrait(cardTraitState);
        }

    }

    /// <summary>
    /// Removes the state from the temporary modifiers and from combinedTraits; base traits are
    /// untouched.
    /// </summary>
    public void RemoveTemporaryTrait(CardTraitState cardTraitState)
    {
        temporaryCardModifiers.RemoveTemporaryTrait(cardTraitState);
        combinedTraits.Remove(cardTraitState);
    }
    
    // Language support
    public void RefreshCardBodyTextLocalization()
    {
        // Avoids rebuilding the text when the language has not changed since cardText was last
        // generated.
        if (lastUpdateCardTextLanguage != LocalizationUtil.CurrentLanguage)
            UpdateCardBodyText();
    }

    /// <summary>
    /// Builds the body in a fixed section order: traits and status effects; effects plus traitText;
    /// unit or room ability; triggers; upgrades; trait supplemental text. Each section is trimmed.
    /// Between two non-empty sections the language's section line break is inserted when one is
    /// defined; otherwise they are joined directly.
    /// </summary>
    public void GenerateCardBodyText(out string generatedText, bool highlightEntireUpgrades = false, string traitText = "", CharacterState associatedCharacterState = null, CardState parentCardState = null)
    {
        lastUpdateCardTextLanguage = LocalizationUtil.CurrentLanguage;

        using var _ = GenericPools.GetList(out List<string> strings);
        strings.Add(GenerateTraitAndStatusEffectText());
        strings.Add(GenerateCardEffectText(traitText, associatedCharacterState, parentCardState));
        strings.Add(GenerateUnitOrRoomAbilityText());
        // When the card has merged cards, spell OnCast triggers are left out of the trigger
        // section.
        strings.Add(GenerateTriggerText(GetCardStateModifiers().HasMergedCards()));
        strings.Add(GenerateUpgradeText(highlightEntireUpgrades));
        strings.Add(GenerateTraitSupplementalText());

        using var __ = GenericPools.GetStringBuilder(out StringBuilder finalText);
        foreach (string str in strings)
        {
            if (finalText.Length > 0 && str.Length > 0 && LocalizationUtil.TryGetLanguageDependentLineBreakForCardTextSections(out string lineBreak))
            {
                finalText.Append(lineBreak);
            }
            finalText.Append(str.Trim());
        }

        generatedText = finalText.ToString().Trim();
    }

    /// <summary>
    /// A spawner card with character data shows the character's initial unit ability, formatted as
    /// a temporary upgrade only when it is a bonus ability. A room-attachment card shows its attach
    /// upgrade's room ability without highlighting. Any other card yields an empty string.
    /// </summary>
    private string GenerateUnitOrRoomAbilityText()
    {
        using var _ = GenericPools.GetStringBuilder(out StringBuilder stringBuilder);

        if (IsSpawnerCard() && GetSpawnCharacterData() != null)
        {
            var unitAbility = CharacterState.GetInitialUnitAbility(GetSpawnCharacterData(), this, out var hasBonusAbility);
            if (unitAbility != null)
            {
                SetupUnitOrRoomAbilityUpgradeText(stringBuilder, unitAbility, hasBonusAbility, hasBonusAbility, hasBonusAbility);
            }
        }
        else if (IsTrainRoomAttachmentWithAbilityCard())
        {
            if (TryGetCardEffectState(out CardEffectAttachTrainRoomAttachment cardEffectAttachTrainRoomAttachment, out CardEffectState effectState))
            {
                var upgradeData = effectState.GetParamCardUpgradeData();
                if (upgradeData != null && upgradeData.GetRoomAbilityUpgrade() != null)
                {
                    SetupUnitOrRoomAbilityUpgradeText(stringBuilder, upgradeData.GetRoomAbilityUpgrade(), false, false, false);
                }
            }
        }

        return stringBuilder.ToString();
    }

    private string GenerateTraitSupplementalText()
    {
        // Each trait with supplemental text adds one line, in combinedTraits order.
        using var _ = GenericPools.GetStringBuilder(out StringBuilder supplementalTextBuilder);
        foreach (var trait in GetTraitStates())
        {
            var text = trait.GetCardSupplementalText();
            if (!String.IsNullOrEmpty(text))
            {
                supplementalTextBuilder.AppendLine(text);
            }
        }
        return supplementalTextBuilder.ToString();
    }

    private string GenerateTraitAndStatusEffectText()
    {
        using var _ = GenericPools.GetStringBuilder(out StringBuilder stringBuilder);
        // An override description replaces the text of traits with multi-word descriptions, which
        // the loop below skips.
        var hasOverriddenDescription = overrideDescriptionKey.HasTranslation();

        // GetTraitStates returns a copy, so moving the first Corrupt trait to the front here
        // changes only the display order, not combinedTraits.
        List<CardTraitState> cardTraits = GetTraitStates();
        for (var i = 0; i < cardTraits.Count; i++)
        {
            var _cardTraitState = cardTraits[i];
            if (_cardTraitState is CardTraitCorruptState)
            {
                cardTraits.RemoveAt(i);
                cardTraits.Insert(0, _cardTraitState);
                break;
            }
        }

        // Traits granted by upgrades are skipped here, except Corrupt, because the upgrade trait
        // text gathered below shows them with upgrade formatting. Traits that an upgrade removes
        // are skipped unless they are temporary or temporary replacements.
        foreach (var cardTraitState in cardTraits) {
            
            if (IsUpgradeTrait(cardTraitState.GetType(), cardModifiers) && cardTraitState.GetType() != typeof(CardTraitCorruptState))
                continue;
            if (IsUpgradeTrait(cardTraitState.GetType(), temporaryCardModifiers) && cardTraitState.GetType() != typeof(CardTraitCorruptState))
                continue;
            
            if (hasOverriddenDescription && cardTraitState.HasMultiWordDesc())
                continue;

            bool isTemporaryMod = temporaryCardModifiers.GetTemporaryTraits() != null && temporaryCardModifiers.GetTemporaryTraits().Contains(cardTraitState); 
            isTemporaryMod = isTemporaryMod || cardTraitState.IsTemporaryReplacement();
            if (!isTemporaryMod && cardTraitState.GetTraitIsRemovable() && (IsUpgradeRemovedTrait(cardTraitState.GetType(), cardModifiers) || IsUpgradeRemovedTrait(cardTraitState.GetType(), temporaryCardModifiers)))
                continue;

            string cardText = cardTraitState.GetCardText();
            if (string.IsNullOrEmpty(cardText))
                continue;

            if (cardTraitState.HasMultiWordDesc())
                cardText = LocalizationUtil.ProcessGeneratedText(cardText);

            // Temporary traits are formatted as temporary upgrades; the others are appended as
            // plain text when not blank.
            if (isTemporaryMod || (IsUpgradeTrait(cardTraitState.GetType(), temporaryCardModifiers) && !IsUpgradeTrait(cardTraitState.GetType(), cardModifiers)))
                CardTextHelper.AppendCardTraitOrAbility(stringBuilder, CardTextHelper.FormatTextAsUpgrade(cardText, true, true));
            else if (!string.IsNullOrWhiteSpace(cardText))
                CardTextHelper.AppendCardTraitOrAbility(stringBuilder, cardText);
        }

        // Effects that describe themselves as a trait are listed with the traits rather than in
        // the effect section.
        foreach (var effect in effects)
        {
            if (!String.IsNullOrEmpty(effect.GetDescriptionAsTrait()))
                CardTextHelper.AppendCardTraitOrAbility(stringBuilder, effect.GetDescriptionAsTrait());
        }

        // Trait text granted by upgrades is collected from permanent and then temporary modifiers,
        // skipping traits that an upgrade removes. It is de-duplicated and appended, and the
        // status effect lines follow.
        using var __ = GenericPools.GetHashSet(out HashSet<Type> removedTraitTypes);

        GetAllUpgradeRemovedTraits(removedTraitTypes);
        combinedCollectedCardTraitTextInfos.Clear();
        CollectBodyTraitUpgradeText(cardModifiers, false, combinedCollectedCardTraitTextInfos, removedTraitTypes);
        CollectBodyTraitUpgradeText(temporaryCardModifiers, true, combinedCollectedCardTraitTextInfos, removedTraitTypes);
        SetupBodyTraitUpgradeText(stringBuilder, combinedCollectedCardTraitTextInfos);
        SetupBodyStatusEffectsText(stringBuilder, cardModifiers, temporaryCardModifiers);

        return stringBuilder.ToString();
    }

    private string GenerateCardEffectText(string traitText, CharacterState associatedCharacterState, CardState parentCardState)
    {
        using var _ = GenericPools.GetStringBuilder(out StringBuilder stringBuilder);

        // With an override description, only spawn, equipment and room-attachment effects keep
        // their own text, and the localized override follows them.
        bool hasOverriddenDescription = LocalizationExtensions.HasTranslation(overrideDescriptionKey);
        var relicManager = AllGameManagers.Instance?.GetRelicManager();
        var saveManager = AllGameManagers.Instance?.GetSaveManager();

        // Effects whose upgrade changes a unit ability sort first. The comparer treats all other
        // pairs as equal, and List.Sort is not a stable sort, so equal effects may not keep their
        // original relative order.
        using var ___ = GenericPools.GetList(out List<CardEffectState> sortedCardEffects, effects);
        sortedCardEffects.Sort((CardEffectState i, CardEffectState j) =>
        {
            CardUpgradeData iCardUpgradeData = i.GetParamCardUpgradeData();
            bool isIChangingAbility = iCardUpgradeData != null &&
                                      iCardUpgradeData.GetUnitAbilityUpgrade() != null;

            CardUpgradeData jCardUpgradeData = j.GetParamCardUpgradeData();
            bool isJChangingAbility = jCardUpgradeData != null &&
                                      jCardUpgradeData.GetUnitAbilityUpgrade() != null;

            if (isIChangingAbility && !isJChangingAbility)
                return -1;
            if (!isIChangingAbility && isJChangingAbility)
                return 1;
            return 0;
        });
        foreach (var effect in sortedCardEffects)
        {
            var spawnsCharacter = IsCharacterSpawnEffect(effect.GetCardEffect());
            var attachesEquipment = effect.GetCardEffect() is CardEffectAttachEquipment;
            var attachesTrainRoomAttachment = effect.GetCardEffect() is CardEffectAttachTrainRoomAttachment;
            var hasSpecialText = spawnsCharacter || attachesEquipment || attachesTrainRoomAttachment;

            if (hasOverriddenDescription && !hasSpecialText)
                continue;

            // Purified cards contribute no effect text. Special-text effects skip the
            // generated-text processing that the other effects get.
            string effectDescription = IsPurified ? "" : effect.GetCardText(relicManager).Trim();
            if (!hasSpecialText)
                effectDescription = LocalizationUtil.ProcessGeneratedText(effectDescription);
            if (!string.IsNullOrEmpty(effectDescription))
            {
                stringBuilder.Append(effectDescription);
                stringBuilder.Append(System.Environment.NewLine);
            }
        }

        if (hasOverriddenDescription)
        {
            stringBuilder.Append(overrideDescriptionKey.Localize(new CardEffectLocalizationContext(this, associatedCharacterState, parentCardState)));
            stringBuilder.Append(System.Environment.NewLine);
        }

        // Each merged card's override description gets its own line after the card's own text.
        if (GetCardStateModifiers().HasMergedCards())
        {
            foreach (var overrideDescription in GetCardStateModifiers().GetMergeCardOverrideDescriptions(saveManager))
            {
                stringBuilder.Append(overrideDescription);
                stringBuilder.Append(System.Environment.NewLine);
            }
        }

        stringBuilder.Append(traitText);

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Order within the upgrade section: spell OnCast upgrade triggers first, then permanent
    /// upgrades, then temporary upgrades.
    /// </summary>
    private string GenerateUpgradeText(bool highlightEntireUpgrades = false)
    {
        using var _ = GenericPools.GetStringBuilder(out StringBuilder stringBuilder);

        SetupOnCastTriggerUpgradeText(stringBuilder, highlightEntireUpgrades);
        SetupBodyUpgradeText(stringBuilder, cardModifiers, false, highlightEntireUpgrades);
        SetupBodyUpgradeText(stringBuilder, temporaryCardModifiers, true, highlightEntireUpgrades);

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Only spawner cards whose graft is not severed get text. It comes from the grafted
    /// equipment's primary attach-equipment upgrade, using either the stored grafted state or a
    /// copy built from the spawned character's data. Anything else returns an empty string.
    /// </summary>
    public string GenerateGraftText()
    {
        if (IsSpawnerCard() && !IsGraftSevered())
        {
            var saveManager = AllGameManagers.Instance?.GetSaveManager();
            if (TryGetGraftedEquipment(out var graftedEquipmentCopy, saveManager) && graftedEquipmentCopy.TryGetPrimaryUpgradeForEquipment(out var upgradeData))
            {
                upgradeData.GetCardText(out string graftText, this);
                return graftText;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Covers base and merge triggers only; upgrade triggers are rendered by GenerateUpgradeText.
    /// Triggers with suppressed keyword tooltips or untranslated descriptions are skipped. Each
    /// line is the keyword and description combined by the TextFormat_Colon format.
    /// </summary>
    private string GenerateTriggerText(bool ignoreOnCastTrigger = false)
    {
        using var _ = GenericPools.GetStringBuilder(out StringBuilder stringBuilder);
        foreach (var trigger in triggers)
        {
            if (trigger.GetTriggerKeywordTooltipSuppressed())
                continue;

            if (ignoreOnCastTrigger && GetCardType() == CardType.Spell && trigger.GetTrigger() == CardTriggerType.OnCast)
                continue;

            if (trigger.GetDescriptionKey().HasTranslation())
            {
                CardTriggerTypeMethods.GetLocalizedName(trigger.GetTrigger(), out string triggerKeywordText);
                stringBuilder.AppendFormat("TextFormat_Colon".Localize(), triggerKeywordText,
                    trigger.GetDescriptionKey().Localize(new CardEffectLocalizationContext(trigger, null, this)));
                stringBuilder.Append(System.Environment.NewLine);
            }
        }

        return stringBuilder.ToString();
    }

    public void UpdateCardBodyText(SaveManager saveManager = null)
    {
        // Uses the default options: no whole-upgrade highlighting, no trait text and no character
        // or parent context.
        GenerateCardBodyText(out this.cardText);
    }

    /// <summary>
    /// False when no card or trigger effect spawns a character.
    /// </summary>
    public bool IsChampionCard()
    {
        var carriedCharacterData = GetSpawnCharacterData();
        return carriedCharacterData != null && carriedCharacterData.IsChampion();
    }

    public bool IsMonsterCard()
    {
        return cardType == CardType.Monster;
    }

    /// <summary>
    /// Only the Monster card type counts as a spawner; spells that spawn are checked by
    /// IsSpawnerSpellEffectForRoom.
    /// </summary>
    public bool IsSpawnerCard()
    {
        if (cardType == CardType.Monster)
            return true;
        return false;
    }

    /// <summary>
    /// True only for spells with a monster-spawner effect that reports it can spawn into the given
    /// room. A null room gives false before the spawner is asked.
    /// </summary>
    public bool IsSpawnerSpellEffectForRoom(RoomState roomState, ICoreGameManagers coreGameManagers)
    {
        if (cardType == CardType.Spell &&
            TryGetCardEffect(out ICardEffectMonsterSpawner monsterSpawner))
        {
            if (roomState == null)
            {
                return false;
            }

          CardEffectParams cardEffectParams = new CardEffectParams()
          {
              playedCard = this,
              selectedRoom = roomState.GetRoomIndex()
          };

          if (monsterSpawner.CanSpawnMonster(cardEffectParams, coreGameManagers))
          {
              return true;
          }
        }
        return false;
    }

    public bool IsEquipmentCard()
    {
        return cardType == CardType.Equipment;
    }

    public bool IsTeleportCard()
    {
        return HasCardEffect<CardEffectUnitAbilityTeleport>();
    }

    public bool IsSacrificeCard()
    {
        return HasCardEffect<CardEffectSacrifice>();
    }

    public bool IsTrainRoomAttachmentCard()
    {
        return HasCardEffect<CardEffectAttachTrainRoomAttachment>() || HasCardEffect<CardEffectRemoveTrainRoomAttachment>();
    }
    
    /// <summary>
    /// Looks at the first attach-room-attachment effect only; true when its upgrade carries a room
    /// ability.
    /// </summary>
    public bool IsTrainRoomAttachmentWithAbilityCard()
    {
        if (TryGetCardEffectState(out CardEffectAttachTrainRoomAttachment cardEffectAttachTrainRoomAttachment,
            out CardEffectState effectState))
        {
            var upgradeData = effectState.GetParamCardUpgradeData();
            if (upgradeData != null && upgradeData.GetRoomAbilityUpgrade() != null)
            {
                return true;
            }
        }
        return false;
    }

    public string GetID()
    {
        return GetCardDataID();
    }

    public string GetCardDataID()
    {
        return cardDataID;
    }

    public string GetTitleKey()
    {
        return titleKey;
    }
    
    public string GetTitle()
    {
        return titleKey.Localize();
    }

    public string GetAssetName()
    {
        return assetName;
    }

    public int GetCostWithoutAnyModifications()
    {
        return cost;
    }

    public string GetOverrideDescriptionKey()
    {
        return overrideDescriptionKey;
    }

    public CardInitialKeyboardTarget GetInitialKeyboardTarget()
    {
        return initialKeyboardTarget;
    }
    
    public bool IsUnitAbility()
    {
        return isUnitAbility;
    }
    
    public bool IsRoomAbility()
    {
        return isRoomAbility;
    }
    
    public bool IsAnyAbility()
    {
        return isUnitAbility || isRoomAbility;
    }

    public void SetLastPlayedCost(int cost)
    {
        lastPlayedCost = cost;
    }

    public int GetLastPlayedCost()
    {
        return lastPlayedCost;
    }

    public void SetLastForgedAmount(int amount)
    {
        lastForgedAmount = amount;
    }

    public int GetLastForgedAmount()
    {
        return lastForgedAmount;
    }

    /// <summary>
    /// Sums the extra forge counts of every trait implementing the forge count modifier; with no
    /// such traits the result is 0.
    /// </summary>
    public int GetAdditionalForgeAmount(CardStatistics cardStatistics)
    {
        int forgeAmount = 0;
        foreach (CardTraitState cardTraitState in GetTraitStates())
        {
            if(cardTraitState is ICardTraitForgeCountModifier forgeModifier)
                forgeAmount += forgeModifier.GetAdditionalForgeCount(cardStatistics);
        }
        
        return forgeAmount;
    }

    public string GetArtistAttribution()
    {
        return artistAttribution;
    }
    
    /// <summary>
    /// The base cost through upgrade Cost modifiers only: no trait, hand, room or effect
    /// adjustments and no clamping. With ignoreTempUpgrade, temporary upgrades are left out.
    /// </summary>
    public int GetCostWithoutTraits(bool ignoreTempUpgrade = false)
    {
        if (ignoreTempUpgrade)
            return CardStateModifiers.GetUpgradedStatValue(cost, CardStateModifiers.StatType.Cost, cardModifiers);
        else
            return CardStateModifiers.GetUpgradedStatValue(cost, CardStateModifiers.StatType.Cost, cardModifiers, temporaryCardModifiers);
    }

    /// <summary>
    /// Applies the XCost stat modifiers of both modifier sets to the base cost.
    /// </summary>
    public int GetCardPlayedCostStatModifier()
    {
        return CardStateModifiers.GetUpgradedStatValue(cost, CardStateModifiers.StatType.XCost, cardModifiers, temporaryCardModifiers);
    }

    /// <summary>
    /// Order: each trait adjusts the running cost, then hand modifiers, then permanent and
    /// temporary upgrades, then room modifiers, added and clamped. After that come cost-modifying
    /// effects and OnCast trigger effects, which get both the base cost and the running total. The
    /// result is clamped to 0..99. Example: base 2, a trait returns 3, an upgrade subtracts 1
    /// giving 2, the room adds -4 giving -2, which clamps to 0.
    /// </summary>
    public int GetCost(CardStatistics cardStats, MonsterManager monsterManager, RelicManager relicManager, RoomState roomState = null)
    {
        var calculatedCost = cost;

        foreach (CardTraitState cardTraitState in GetTraitStates())
        {
            calculatedCost = cardTraitState.GetModifiedCost(calculatedCost, this, cardStats, monsterManager);
        }

        CardManager cardManager = AllGameManagers.Instance?.GetCardManager();
        if (cardManager != null)
        {
            calculatedCost = cardManager.GetHandModifiedCost(calculatedCost, this, cardStats, monsterManager);
        }

        calculatedCost = CardStateModifiers.GetUpgradedStatValue(calculatedCost, CardStateModifiers.StatType.Cost,
            cardModifiers, temporaryCardModifiers);

        //all room modifiers and upgrades
        if(roomState != null)
        {
            int roomCost= roomState.GetRoomStateModifiedCost(this, cardStats, relicManager);
            // Clamped here as well, so the effects later in the chain receive a value already in
            // range.
            calculatedCost = Mathf.Clamp(calculatedCost + roomCost, CostFloor, CostCeiling);
        }

        foreach (var effect in effects)
        {
            if (effect.GetCardEffect() is ICardEffectModifyCost modifyCost)
            {
                calculatedCost = modifyCost.GetModifiedCost(cost, calculatedCost);
            }
        }

        var triggersEnumerator = GetTriggersEnumerator();
        while (triggersEnumerator.MoveNext())
        {
            var triggerState = triggersEnumerator.Current;
            if (triggerState.GetTrigger() == CardTriggerType.OnCast &&
                triggerState.TryGetCardEffect(out ICardEffectModifyCost modifyCost))
            {
                calculatedCost = modifyCost.GetModifiedCost(cost, calculatedCost);
            }
        }

        return Mathf.Clamp(calculatedCost, CostFloor, CostCeiling);
    }

    /// <summary>
    /// Checks the same two sources that GetCost consults after upgrades: card effects, and OnCast
    /// triggers from both trigger lists.
    /// </summary>
    public bool HasModifyCostEffect()
    {
        bool hasModifyCostEffect = false;
        foreach (CardEffectState effect in effects)
        {
            if (effect.GetCardEffect() is ICardEffectModifyCost)
                hasModifyCostEffect = true;
        }

        var triggersEnumerator = GetTriggersEnumerator();
        while (triggersEnumerator.MoveNext())
        {
            var triggerState = triggersEnumerator.Current;
            if (triggerState.GetTrigger() == CardTriggerType.OnCast &&
                triggerState.TryGetCardEffect(out ICardEffectModifyCost modifyCost))
            {
                hasModifyCostEffect = true;
            }
        }

        return hasModifyCostEffect;
    }

    /// <summary>
    /// Starts from 0, so the result is the net slot change from permanent upgrades alone; temporary
    /// upgrades are not included.
    /// </summary>
    public int GetModifiedUpgradeSlotCount()
    {
        return CardStateModifiers.GetUpgradedStatValue(0, CardStateModifiers.StatType.UpgradeSlotCount, cardModifiers);
    }

    public IReadOnlyList<CardUpgradeData> GetUpgradeData()
    {
        return startingUpgrades;
    }

    public bool IsConsumeRemainingEnergyCostType()
    {
        return costType == CardData.CostType.ConsumeRemainingEnergy;
    }

    public bool IsNonPlayableEnergyCostType()
    {
        return costType == CardData.CostType.NonPlayable;
    }

    /// <summary>
    /// Cards that consume the remaining energy are affordable at any energy, including 0. Every
    /// other card compares the energy with the full GetCost, room modifiers included.
    /// </summary>
    public bool IsAffordable(int energy, CardStatistics cardStatistics, MonsterManager monsterManager, RelicManager relicManager, RoomState roomState)
    {
        if (IsConsumeRemainingEnergyCostType())
        {
            return true;
        }
        else
        {
            return energy >= GetCost(cardStatistics, monsterManager, relicManager, roomState);
        }
    }

    public void OnCardDiscarded()
    {
        // Walks backwards by index, so removing an upgrade does not shift entries that have not
        // been visited yet.
        for (int i = temporaryCardModifiers.GetCardUpgrades().Count - 1; i >= 0; i--)
        {
            CardUpgradeState upgrade = temporaryCardModifiers.GetCardUpgrades()[i];
            if (upgrade.GetRemoveOnDiscard())
                temporaryCardModifiers.RemoveUpgrade(upgrade);
        }
    }

    /// <summary>
    /// With includeCurrentTraitEffectText, regenerates the text with the traits' current effect
    /// text appended to the effect section, passing this card as parent context. Otherwise it
    /// returns cardText as cached by the last update.
    /// </summary>
    public string GetCardText(CardStatistics cardStatistics = null, SaveManager saveManager = null, bool includeCurrentTraitEffectText = false)
    {
        if (includeCurrentTraitEffectText)
        {
            string combinedCardText;
            GenerateCardBodyText(out combinedCardText, false, GetCurrentTraitEffectText(cardStatistics, saveManager), null, this);
            return combinedCardText;
        }
        return cardText;
    }
    
    public string GetCardText(CardUpgradeState upgradeState)
    {
        string combinedCardText;
        GenerateCardBodyText(out combinedCardText);
        return combinedCardText;
    }
    

    public bool GetTargetsRoom()
    {
        return targetsRoom;
    }
    
    public bool GetTargetless()
    {
        return targetless;
    }

    public RoomTargetPos GetRoomKeyboardDefaultTargetPos()
    {
        return roomKeyboardDefaultTargetPos;
    }

    /// <summary>
    /// Stays set only until the next Setup, which reloads targetless from card data.
    /// </summary>
    public void SetTargetlessFromMutator()
    {
        targetless = true;
    }

    /// <summary>
    /// States without data, such as dummies, are left out, so an index here can differ from the
    /// same index in GetTraitStates.
    /// </summary>
    public List<CardTraitData> GetTraits()
    {
        List<CardTraitState> cardTraitStates = GetTraitStates();
        List<CardTraitData> dataToReturn = new List<CardTraitData>(cardTraitStates.Count);
        foreach (var cardTraitState in cardTraitStates)
        {
            var traitData = cardTraitState.GetCardTraitData();
            if (traitData != null)
                dataToReturn.Add(traitData);
        }
        
        return dataToReturn;
    }

    /// <summary>
    /// Refreshes if needed, then returns a copy so callers may reorder or edit it without touching
    /// combinedTraits.
    /// </summary>
    public List<CardTraitState> GetTraitStates()
    {
        RefreshCombinedCardTraits();
        return new List<CardTraitState>(combinedTraits);
    }

    /// <summary>
    /// Appends to results without clearing it first.
    /// </summary>
    public void GetTraitStates(List<CardTraitState> results)
    {
        RefreshCombinedCardTraits();
        results.AddRange(combinedTraits);
    }

    /// <summary>
    /// Matches by is, so interfaces and subclasses count; the Type overload below needs an exact
    /// match.
    /// </summary>
    public bool HasTrait<T>() where T : ICardTraitDataOrState
    {
        foreach (var cardTraitState in GetTraitStates())
        {
            if (cardTraitState is T)
            {
                return true; 
            } 
        }
            
        return false;
    }

    public bool TryGetTraitState<T>(out T traitState) where T : class
    {
        foreach (var cardTraitState in GetTraitStates())
        {
            if (cardTraitState is T found)
            {
                traitState = found;
                return true;
            }
        }

        traitState = null;
        return false;
    }
    
    /// <summary>
    /// Exact runtime type match only. Types that do not derive from CardTraitState return false
    /// without searching.
    /// </summary>
    public bool HasTrait(Type cardTraitType)
    {
        if (!cardTraitType.IsSubclassOf(typeof(CardTraitState)))
        {
            return false;
        }
        
        foreach (var cardTraitState in GetTraitStates())
        {
            if (cardTraitState.GetType() == cardTraitType)
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Searches only traits added through AddTemporaryTrait, not traits granted by temporary
    /// upgrades.
    /// </summary>
    public bool HasTemporaryTrait(Type cardTraitType)
    {
        if (!cardTraitType.IsSubclassOf(typeof(CardTraitState)))
        {
            return false;
        }

        foreach (var cardTraitState in GetTemporaryCardStateModifiers().GetTemporaryTraits())
        {
            if (cardTraitState.GetType() == cardTraitType)
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Product of every trait's multiplier: traits returning 2 and 3 give 6, and with no traits the
    /// result is 1.
    /// </summary>
    public int GetMagicPowerMultiplierFromTraits()
    {
        int magicPowerMultiplier = 1;
        
        foreach (var cardTraitState in GetTraitStates())
        {
            magicPowerMultiplier *= cardTraitState.GetMagicPowerMultiplier();
        }
        
        return magicPowerMultiplier;
    }
    
    /// <summary>
    /// Sum of every trait's additive bonus; 0 when there are no traits.
    /// </summary>
    public int GetMagicPowerAdditiveFromTraits(CardManager cardManager)
    {
        int magicPowerAdditive = 0;
        
        foreach (var cardTraitState in GetTraitStates())
        {
            magicPowerAdditive += cardTraitState.GetMagicPowerAdditive(cardManager);
        }
        
        return magicPowerAdditive;
    }

    /// <summary>
    /// Recomputes each upgrade's damage and heal from its source data times the current multiplier
    /// instead of rescaling the stored value, so repeated calls do not compound. A source bonus
    /// damage of 4 with multiplier 2 becomes 8 on every call. Upgrades flagged as scaled by
    /// non-magic-power traits, and zero bonuses, are left as they are.
    /// </summary>
    public void ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(ICoreGameManagers coreGameManagers = null)
    {

	int magicPowerMultiplier = this.GetMagicPowerMultiplierFromTraits();

        foreach (CardUpgradeState cardUpgradeState in GetCardStateModifiers().GetCardUpgrades())
        {
            CardUpgradeData cardUpgradeSourceData = cardUpgradeState.GetSourceCardUpgradeData();
            if(cardUpgradeSourceData != null && !cardUpgradeSourceData.GetUpgradeWillBeScaledByNonMagicPowerTrait())
            {
                if (cardUpgradeSourceData.GetBonusDamage() > 0)
                    cardUpgradeState.SetAttackDamage(cardUpgradeSourceData.GetBonusDamage() * magicPowerMultiplier);
                if (cardUpgradeSourceData.GetBonusHeal() > 0)
                    cardUpgradeState.SetAdditionalHeal(cardUpgradeSourceData.GetBonusHeal() * magicPowerMultiplier);
            }
        }
        
        foreach (CardUpgradeState cardUpgradeState in GetTemporaryCardStateModifiers().GetCardUpgrades())
        {
            CardUpgradeData cardUpgradeSourceData = cardUpgradeState.GetSourceCardUpgradeData();
            if (cardUpgradeSourceData != null && !cardUpgradeSourceData.GetUpgradeWillBeScaledByNonMagicPowerTrait())
            {
                if (cardUpgradeSourceData.GetBonusDamage() > 0)
                    cardUpgradeState.SetAttackDamage(cardUpgradeSourceData.GetBonusDamage() * magicPowerMultiplier);
                if (cardUpgradeSourceData.GetBonusHeal() > 0)
                    cardUpgradeState.SetAdditionalHeal(cardUpgradeSourceData.GetBonusHeal() * magicPowerMultiplier);
            }
        }

        // This call has to be made as we need to scale magic power of cards that are already on card stack.
        if (coreGameManagers != null)
        {
            RoomManager roomManager = coreGameManagers.GetRoomManager();
            RoomState currentRoomState = roomManager.GetRoom(roomManager.GetSelectedRoom());
            if (currentRoomState != null)
            {
                currentRoomState.UpdateCardManagerRoomStateModifiers(this, coreGameManagers, IRoomStateCardManagerModifier.CardAction.Updated);
            }
        }

    }

    /// <summary>
    /// The first matching trait in combinedTraits order decides, and traits of the suppressed type
    /// are ignored. Exhaust counts only when it will exhaust on this play. If no trait gives
    /// Exhausted, Ephemeral or Purged, monster cards report PlayedMonster and all other cards
    /// report Default.
    /// </summary>
    public HandUI.DiscardEffect GetDiscardEffectWhenPlayed(RelicManager relicManager, Type suppressTraitOnDiscard)
    {
        foreach (var cardTraitState in GetTraitStates())
        {
            if (cardTraitState.GetType() == suppressTraitOnDiscard)
                continue;
            if (cardTraitState is CardTraitExhaustState cardTraitExhaust &&
                cardTraitExhaust.WillExhaustOnNextPlay(this, relicManager))
            {
                return HandUI.DiscardEffect.Exhausted;
            }
            if (cardTraitState is CardTraitEphemeral)
            {
                return HandUI.DiscardEffect.Ephemeral;
            }
            if(cardTraitState is CardTraitSelfPurge)
            {
                return HandUI.DiscardEffect.Purged;
            }
        }

        if (IsMonsterCard())
            return HandUI.DiscardEffect.PlayedMonster;

        return HandUI.DiscardEffect.Default;
    }

    /// <summary>
    /// Both types must derive from CardTraitState. The replacement is stored on the permanent
    /// modifiers, so it stays with the card. The forced rebuild and text refresh happen only when
    /// the source trait is present now; otherwise the stored replacement is read whenever
    /// RefreshCombinedCardTraits next rebuilds.
    /// </summary>
    public void ConvertTraits(Type sourceTraitType, Type targetTraitType)
    {
        if (!sourceTraitType.IsSubclassOf(typeof(CardTraitState)) || !targetTraitType.IsSubclassOf(typeof(CardTraitState)))
        {
            return;
        }

        GetCardStateModifiers().AddTraitReplacement(sourceTraitType, targetTraitType);
        if (HasTrait(sourceTraitType))
        {
            RefreshCombinedCardTraits(true);
            UpdateCardBodyText();
        }
    }
    
    public List<CardEffectData> GetEffects()
    {
        // Gives the source effect data of each state, in the same order as GetEffectStates.
        List<CardEffectState> cardEffectStates = GetEffectStates();
        List<CardEffectData> dataToReturn = new List<CardEffectData>(cardEffectStates.Count);
        foreach (var cardEffectState in cardEffectStates)
        {
            dataToReturn.Add(cardEffectState.GetSourceCardEffectData());
        }
        
        return dataToReturn;
    }

    /// <summary>
    /// Returns the live list; changes made through it change this card's effects.
    /// </summary>
    public List<CardEffectState> GetEffectStates()
    {
        return effects;
    }

    /// <summary>
    /// After the first merge effect that targets the drop-target character, later merge effects
    /// with that mode are switched to the last targeted characters. With merge effects A and B both
    /// targeting the drop target, A keeps its mode and B uses LastTargetedCharacters.
    /// </summary>
    private void AddAllMergeEffects(SaveManager saveManager)
    {
        bool changeFirstEffectTarget = false;
        foreach (var mergeCardEffect in cardModifiers.GetMergeCardEffects(saveManager))
        {
            AddMergeEffect(mergeCardEffect, saveManager, changeFirstEffectTarget);
            if (!changeFirstEffectTarget && mergeCardEffect.GetTargetMode() == TargetMode.DropTargetCharacter)
                changeFirstEffectTarget = true;
        }
    }

    private void AddMergeEffect(CardEffectData effectData, SaveManager saveManager, bool changeTargeting)
    {
        // Merge effects are set to ignore bosses as targets.
        CardEffectState newEffect = new CardEffectState();
        newEffect.Setup(effectData, this, saveManager);
        newEffect.SetTargetIgnoreBosses(true);

        if (changeTargeting && newEffect.GetTargetMode() == TargetMode.DropTargetCharacter)
            newEffect.SetTargetMode(TargetMode.LastTargetedCharacters);

        effects.Add(newEffect);
    }


    public string GetDebugName()
    {
        return GetAssetName();
    }
    
    public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
    {
        return effects[effectIdx];
    }

    public int GetNumTraits() {
        return GetTraitStates().Count;
    }

    public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx)
    {
        // An index at or beyond the count logs an error and returns null instead of throwing.
        var states = GetTraitStates();
        if (traitIdx < states.Count)
        {
            return states[traitIdx];
        }

        Error(LogGroups.Gameplay, $"[{nameof(CardState)}] {assetName} - Attempting to access index ({traitIdx}) of traits list (size: {states.Count}) ");
        return null;
    }
    
    public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx)
    {
        // Indexes only base and merge triggers; upgrade triggers are not reachable here.
        if (triggerIdx < triggers.Count)
        {
            return triggers[triggerIdx];
        }

        Error(LogGroups.Gameplay, $"[{nameof(CardState)}] {assetName} - Attempting to access index ({triggerIdx}) of triggers list (size: {triggers.Count}) ");
        return null;
    }

    public CharacterTriggerData GetCharacterTriggerData(int triggerIdx)
    {
        return null;
    }

    public float GetHealth()
    {
        // A monster card with persistent HP above 0 returns that value straight away and skips
        // every other source.
        var modifiers = GetCardStateModifiers();

        if (cardType == CardType.Monster && modifiers.GetPersistentHP() > 0)
        {
            return modifiers.GetPersistentHP();
        }

        // Otherwise the total is the spawned character's health, plus the bonus HP of
        // attached-equipment upgrades, plus the grafted equipment's rounded health unless the
        // graft is severed, then HP upgrades. Character 10, equipment bonus 2 and graft 3.4 give
        // 15 before upgrades. Equipment cards pass includeBaseStat as false.
        int healthStat = GetSpawnCharacterData()?.GetHealth() ?? 0;
        
        using var _ = GenericPools.GetList(out List<CardUpgradeData> spawnedCharacterDatas);
        GetUpgradeCharacterDatas(spawnedCharacterDatas);
        
        foreach (var characterData in spawnedCharacterDatas)
        {
            healthStat += characterData.GetBonusHP();
        }

        if (IsSpawnerCard() && !IsGraftSevered())
        {
            var saveManager = AllGameManagers.Instance?.GetSaveManager();
            if (TryGetGraftedEquipment(out var graftedEquipmentCopy, saveManager))
            {
                healthStat += Mathf.RoundToInt(graftedEquipmentCopy.GetHealth());
            }
        }
        
        var includeBaseStat = true;
        if (cardType == CardType.Equipment)
            includeBaseStat = false;

        return CardStateModifiers.GetUpgradedStatValue(healthStat, CardStateModifiers.StatType.HP, includeBaseStat, cardModifiers, temporaryCardModifiers);
    }

    /// <summary>
    /// Non-spawners report 0. Spawners take the character's size through Size upgrades and clamp
    /// the result to 1..6, so 0 becomes 1 and 8 becomes 6. With ignoreTempUpgrade, temporary
    /// upgrades are left out.
    /// </summary>
    public int GetSize(bool ignoreTempUpgrade = false)
    {
        if (!IsSpawnerCard())
        {
            return 0;
        }
        int size = GetSpawnCharacterData()?.GetSize() ?? 0;

        int value;
        if (ignoreTempUpgrade)
            value = CardStateModifiers.GetUpgradedStatValue(size, CardStateModifiers.StatType.Size, false, cardModifiers);
        else
            value = CardStateModifiers.GetUpgradedStatValue(size, CardStateModifiers.StatType.Size, false,
                cardModifiers, temporaryCardModifiers);  
        
        value = Mathf.Clamp(value, 1, 6);
        
        
        return value;
    }
    
    /// <summary>
    /// Precedence: fixedattack uses its stack count; else equalizer uses current health; else
    /// armorattack uses the armor count; else base damage from the character, equipment bonuses and
    /// the grafted equipment goes through Damage upgrades. For spawners not using fixedattack or
    /// equalizer, the relic late-attack multiplier applies with rounding up: 5 times 1.5 is 7.5,
    /// which becomes 8.
    /// </summary>
    public int GetTotalAttackDamage()
    {
        bool hasEqualizer = false;
        bool hasFixedAttack = false;
        bool hasArmorAttack = false;

        using (GenericPools.GetList(out List<StatusEffectStackData> cardStatusEffects))
        {
            if (TryGetStatusEffects(cardStatusEffects))
            {
                hasEqualizer = cardStatusEffects.Exists((StatusEffectStackData effect) => effect.statusId == "equalizer");
                hasFixedAttack = cardStatusEffects.Exists((StatusEffectStackData effect) => effect.statusId == "fixedattack");
                hasArmorAttack = cardStatusEffects.Exists((StatusEffectStackData effect) => effect.statusId == "armorattack");
            }
        }

        int damageStat = GetSpawnCharacterData()?.GetAttackDamage() ?? 0;

        using var _ = GenericPools.GetList(out List<CardUpgradeData> spawnedCharacterDatas);
        GetUpgradeCharacterDatas(spawnedCharacterDatas);
        foreach (var characterData in spawnedCharacterDatas)
        {
            damageStat += characterData.GetBonusDamage();
        }

        if (IsSpawnerCard() && !IsGraftSevered())
        {
            var saveManager = AllGameManagers.Instance?.GetSaveManager();
            if (TryGetGraftedEquipment(out var graftedEquipmentCopy, saveManager))
            {
                damageStat += graftedEquipmentCopy.GetTotalAttackDamage();
            }
        }

        var value = 0;
        if (hasFixedAttack)
            value = GetStatusEffectCount("fixedattack");
        else if (hasEqualizer)
            value = (int) GetHealth();
        else if (hasArmorAttack)
            value = GetStatusEffectCount("armor");
        else
            value = CardStateModifiers.GetUpgradedStatValue(damageStat, CardStateModifiers.StatType.Damage, cardModifiers, temporaryCardModifiers);

        if (IsSpawnerCard() && !hasFixedAttack && !hasEqualizer)
        {
            RelicManager relicManager = AllGameManagers.Instance?.GetRelicManager();
            var characterData = GetSpawnCharacterData();
            if (relicManager != null && characterData != null)
            {
                value = Mathf.CeilToInt(value * relicManager.GetLateAttackMultiplierFromRelics(Team.Type.Monsters, characterData.IsChampion()));
            }
        }

        return value;
    }

    /// <summary>
    /// Only spawner and equipment cards get damage text. Strikes start at 1 and add the
    /// relic-adjusted stacks of the first multistrike entry and the first burst entry, with duality
    /// doubling applied when present. Multistrike 1 and burst 2 give 4 strikes and select the
    /// multistrike format. A negative attack is shown as 0.
    /// </summary>
    public void UpdateDamageText()
    {
        if (!IsSpawnerCard() && cardType != CardType.Equipment)
            return;

        int attackStat = GetTotalAttackDamage();
        int numStrikes = 1;

        RelicManager relicManager = AllGameManagers.Instance?.GetRelicManager();

        using var _ = GenericPools.GetList(out List<StatusEffectStackData> cardStatusEffects);
        if (TryGetStatusEffects(cardStatusEffects, HasDualityStatusEffect()))
        {
            // Don't check for applicable static-style debuffs right now because they only apply
            // during character spawn, not status effect addition.

            // Multistrike
            foreach (var effect in cardStatusEffects)
            {
                if (effect.statusId == "multistrike")
                {
                    int strikeCountModifedByRelics = effect.count;
                    if (relicManager != null)
                    {
                        strikeCountModifedByRelics = relicManager.GetStatusEffectStacksModifiedByRelics(effect);
                    }
                    numStrikes += strikeCountModifedByRelics;
                    break;
                }
            }
        }

        if (TryGetStatusEffects(cardStatusEffects, HasDualityStatusEffect()))
        {
            // Don't check for applicable static-style debuffs right now because they only apply
            // during character spawn, not status effect addition.

            // burst is Volley
            foreach (var effect in cardStatusEffects)
            {
                if (effect.statusId == "burst")
                {
                    int burstCountModifedByRelics = effect.count;
                    if (relicManager != null)
                    {
                        burstCountModifedByRelics = relicManager.GetStatusEffectStacksModifiedByRelics(effect);
                    }
                    numStrikes += burstCountModifedByRelics;
                    break;
                }
            }
        }

        var damageTextKey = numStrikes > 1 ? DamageTextMultistrikeKey : DamageTextSinglestrikeKey;
        damageText = string.Format(damageTextKey.Localize(), Mathf.Max(attackStat, 0), numStrikes);
    }
    
    private const string DamageTextSinglestrikeKey = "CardState_DamageText_Singlestrike";
    private const string DamageTextMultistrikeKey = "CardState_DamageText_Multistrike";
    public string GetDamageString()
    {
        return damageText;
    }

    public CardStateModifiers GetCardStateModifiers()
    {
        return cardModifiers;
    }

    public CardStateModifiers GetTemporaryCardStateModifiers()
    {
        return temporaryCardModifiers;
    }

    /// <summary>
    /// Counts upgrades from both modifier sets whose icon should show. Leaving out region-run
    /// upgrades keeps main ones, leaving out main keeps region-run ones, and leaving out both
    /// counts nothing.
    /// </summary>
    public int GetVisibleUpgradeCount(bool includeMainUpgrades = true, bool includeRegionRunUpgrades = true)
    {
        int visibleCount = 0;
        foreach (var cardUpgradeState in GetCardStateModifiers().GetCardUpgrades())
        {
            if (includeRegionRunUpgrades || !cardUpgradeState.GetIsRegionRunUpgrade())
            {
                if (includeMainUpgrades || cardUpgradeState.GetIsRegionRunUpgrade())
                {
                    if (cardUpgradeState.ShouldShowIcon())
                        visibleCount++;
                }
            }
        }
        foreach (var cardUpgradeState in GetTemporaryCardStateModifiers().GetCardUpgrades())
        {
            if (includeRegionRunUpgrades || !cardUpgradeState.GetIsRegionRunUpgrade())
            {
                if (includeMainUpgrades || cardUpgradeState.GetIsRegionRunUpgrade())
                {
                    if (cardUpgradeState.ShouldShowIcon())
                        visibleCount++;
                }
            }
        }
        return visibleCount;
    }

    /// <summary>
    /// True if any permanent or temporary upgrade changes the unit ability. For equipment cards,
    /// their primary attach-equipment upgrade also counts.
    /// </summary>
    public bool HasUnitAbilityUpgrade()
    {
        foreach (var cardUpgradeState in GetCardStateModifiers().GetCardUpgrades())
        {
            if (cardUpgradeState.GetUnitAbilityUpgrade() != null)
                return true;
        }

        foreach (var cardUpgradeState in GetTemporaryCardStateModifiers().GetCardUpgrades())
        {
            if (cardUpgradeState.GetUnitAbilityUpgrade() != null)
                return true;
        }
        
        if (GetCardType() == CardType.Equipment 
            && TryGetPrimaryUpgradeForEquipment(out var upgradeData) 
            && upgradeData.GetUnitAbilityUpgrade() != null)
        {
            return true;
        }

        return false;    
    }

    /// <summary>
    /// Removes temporary upgrades backwards by index, taking their triggers out of upgradeTriggers.
    /// It then swaps in a fresh modifiers object, which drops temporary traits as well, and clears
    /// the standby-pile override. After refreshing traits it rescales the remaining permanent
    /// upgrades and regenerates the text.
    /// </summary>
    public void ResetTemporaryCardModifiers(SaveManager saveManager)
    {
        for (int i = temporaryCardModifiers.GetCardUpgrades().Count - 1; i >= 0; i--)
        {
            RemoveUpgrade(i, temporaryCardModifiers);
        }

        temporaryCardModifiers = new CardStateModifiers();
        ClearRemoveFromStandByPileOverride();
        RefreshCombinedCardTraits();

        ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(null);
        UpdateCardBodyText(saveManager);
    }

    public void ResetTemporaryCardModifierTraits(SaveManager saveManager)
    {
        // Clears only temporary traits; temporary upgrades and their trait grants stay.
        temporaryCardModifiers.ClearTemporaryTraits();
        RefreshCombinedCardTraits();
        UpdateCardBodyText(saveManager);
    }

    public Sprite GetSprite()
    {
        // A missing sprite is logged as a warning and null is still returned.
        if (sprite == null)
        {
            Warning(LogGroups.Gameplay, "Card missing card art sprite - " + GetTitle());
        }
        return sprite;
    }
    
    public GameObject GetCardArtPrefabVariant()
    {
        return cardArtPrefabVariant;
    }
    
    public GameObject GetSpecialEdgeVfxPrefab()
    {
        return specialEdgeVfxPrefab;
    }


    public void ResetTraits()
    {
        // Calls each trait's reset hook; traits are not added or removed.
        foreach (var cardTraitState in GetTraitStates())
        {
            cardTraitState.OnTraitStateReset();
        }
    }
    
    /// <summary>
    /// For each SingleBattle trigger param, effects whose type equals the param's buff type are
    /// replaced with fresh copies built from their source data. The copies are appended at the end,
    /// so the order of the effects list changes. Trigger params that are not buff effects also
    /// reset the permanent modifiers' scenario modifiers. Boxed card states are then reset in turn.
    /// </summary>
    public void ResetEffects()
    {
        foreach (var trigger in triggers)
        {
            foreach (var triggerState in trigger.GetTriggerEffectParams())
            {
                if (triggerState.GetPersistenceMode() == PersistenceMode.SingleBattle)
                {
                    List<CardEffectState> toReset = new List<CardEffectState>();
                    Type buffType = triggerState.GetBuffEffectType();
                    if (triggerState.GetCardTriggerEffect().GetType() != typeof(CardTriggerBuffEffect))
                        cardModifiers.ResetScenarioModifiers();
                    for (int i = effects.Count - 1; i >= 0; i--)
                    {
                        var effect = effects[i];
                        if (effect.GetCardEffect().GetType() == buffType)
                        {
                            CardEffectState replacement = new CardEffectState();
                            replacement.Setup(effect.GetSourceCardEffectData(), this);
                            toReset.Add(replacement);
                            effects.RemoveAt(i);
                        }
                    }

                    foreach (var resetEffect in toReset)
                    {
                        effects.Add(resetEffect);
                    }
                }
            }
        }

        foreach (var boxedState in cardModifiers.BoxedCardStates)
        {
            boxedState.ResetEffects();
        }
    }

    /// <summary>
    /// Uses the localized title, so the result depends on the current language.
    /// </summary>
    public override string ToString() { return GetTitle(); }

    public CollectableRarity GetRarity()
    {
        return rarityType;
    }

    public CollectableRarity GetRarityType()
    {
        return rarityType;
    }

    public string GetLinkedClassID()
    {
        return linkedClassID;
    }

    public int GetUnlockLevel()
    {
        return unlockLevel;
    }

    public ClassCardStyle GetClassStyle()
    {
        return classStyle;
    }
    
    public string GetMasteryCardDataID()
    {
        return masteryCardDataID;
    }

    public List<CardData> GetSharedMasteryCards()
    {
        return sharedMasteryCards;
    }
    
    /// <summary>
    /// Fresh list with base and merge triggers followed by upgrade triggers; editing it does not
    /// change the card.
    /// </summary>
    public List<CardTriggerEffectState> GetTriggers()
    {
        List<CardTriggerEffectState> returnList = new List<CardTriggerEffectState>(triggers);
        returnList.AddRange(upgradeTriggers);
        return returnList;
    }

    /// <summary>
    /// Clears outResults first, then fills it in the same order as GetTriggers.
    /// </summary>
    public void GetTriggers(List<CardTriggerEffectState> outResults)
    {
        outResults.Clear();
        outResults.AddRange(triggers);
        outResults.AddRange(upgradeTriggers);
    }

    public List<CardTriggerEffectData> GetCardTriggers()
    {
        List<CardTriggerEffectData> returnList = new List<CardTriggerEffectData>();
        foreach (var triggerState in GetTriggers())
        {
            returnList.Add(triggerState.GetCardTriggerEffectData());
        }

        return returnList;
    }

    public List<CharacterTriggerData> GetEffectTriggers()
    {
        return effectTriggers;
    }

    /// <summary>
    /// Lazy iterator over both lists. Adding or removing triggers while it is in use makes MoveNext
    /// throw, as List enumeration does.
    /// </summary>
    public IEnumerator<CardTriggerEffectState> GetTriggersEnumerator()
    {
        foreach (var triggerState in triggers)
        {
            yield return triggerState;
        }
        foreach (var triggerState in upgradeTriggers)
        {
            yield return triggerState;
        }
    }
    
    /// <summary>
    /// Null entries are skipped; either unplayed trigger type counts.
    /// </summary>
    public bool TriggersOnUnplayed()
    {
        var triggersEnumerator = GetTriggersEnumerator();
        while (triggersEnumerator.MoveNext())
        {
            if(triggersEnumerator.Current != null)
            {
                var trigger = triggersEnumerator.Current.GetTrigger();
                if (trigger == CardTriggerType.OnUnplayedNegative || trigger == CardTriggerType.OnUnplayedPositive)
                    return true;
            }
        }
        return false;
    }

    public bool HasTriggerType(CardTriggerType triggerType)
    {
        var triggersEnumerator = GetTriggersEnumerator();
        while (triggersEnumerator.MoveNext())
        {
            if (triggersEnumerator.Current.GetTrigger() == triggerType)
                return true;
        }
        return false;
    }

    public bool TryGetCardTriggerEffectState(CardTriggerType triggerType, out CardTriggerEffectState triggerEffectState)
    {
        var triggersEnumerator = GetTriggersEnumerator();
        while (triggersEnumerator.MoveNext())
        {
            if (triggersEnumerator.Current.GetTrigger() == triggerType)
            {
                triggerEffectState = triggersEnumerator.Current;
                return true;
            }
        }

        triggerEffectState = null;
        return false;
    }

    public CardType GetCardType()
    {
        return cardType;
    }
    
    /// <summary>
    /// Uses the first effect's target mode only; a card with no effects reports Other.
    /// </summary>
    public CardTargetMode GetCardTargetMode()
    {
        CardTargetMode targetMode = CardTargetMode.Other;
        List<CardEffectData> cardEffects = GetEffects();
        if (cardEffects != null && cardEffects.Count > 0)
            targetMode = cardEffects[0].GetTargetMode().GetCardTargetMode();

        return targetMode;
    }

    /// <summary>
    /// Any Exhaust trait makes the card undrawable.
    /// </summary>
    public bool CanBeDrawn()
    {
        bool canDraw = true;
        foreach (var cardTraitState in GetTraitStates())
        {
            if (cardTraitState is CardTraitExhaustState)
            {
                canDraw = false;
                break;
            }
        }

        return canDraw;
    }

    public bool IgnoreDrawCount()
    {
        foreach (var cardTraitState in GetTraitStates())
        {
            if (cardTraitState.IgnoreDraw())
                return true;
        }

        return false;
    }

    public void IncrementPlayCount()
    {
        scenarioPlayCount++;
    }

    public void ResetPlayCount()
    {
        scenarioPlayCount = 0;
    }

    public int GetCurrentScenarioPlayCount()
    {
        return scenarioPlayCount;
    }

    /// <summary>
    /// ORs every effect's target team into the default, so effects targeting heroes and monsters
    /// give both flags.
    /// </summary>
    public Team.Type GetTargetedTeamType(Team.Type defaultTeam = Team.Type.None)
    {
        Team.Type teamType = defaultTeam;
        foreach (CardEffectState effectState in effects)
        {
            teamType |= effectState.GetTargetTeamType();
        }

        return teamType;
    }

    /// <summary>
    /// Precedence: spawner, then teleport, then whether the card drops on a room or on a character.
    /// </summary>
    public TargetHighlightType GetTargetHighlightType()
    {
        TargetHighlightType type = TargetHighlightType.Room;

        bool isTargetRoom = TargetHelper.IsCardDropTargetRoom(this);
        
        if (IsSpawnerCard())
        {
            type = TargetHighlightType.MonsterSpawnArea;
        }
        else if(IsTeleportCard())
        {
            type = TargetHighlightType.TeleportArea;
        }
        else if (!isTargetRoom)
        {
            type = TargetHighlightType.Character;
        }
        else if (isTargetRoom)
        {
            type = TargetHighlightType.Room;
        }

        return type;
    }

    /// <summary>
    /// With fromEffectData, compares the mode from the effect's data, ignoring any retargeting done
    /// on the state, such as by AddMergeEffect.
    /// </summary>
    public bool DoesAnyEffectTarget(TargetMode testTargetMode, bool fromEffectData = false)
    {
        foreach (var cardEffectState in effects)
        {
            var effectTargetMode = fromEffectData
                ? cardEffectState.GetTargetModeFromData()
                : cardEffectState.GetTargetMode();
            if (effectTargetMode == testTargetMode)
                return true;
        }
        return false;
    }

    public bool HasCardEffect<T>() where T : ICardEffect
    {
        foreach (var cardEffectState in effects)
        {
            if (cardEffectState.GetCardEffect() is T)
                return true;
        }
        
        return false;
    }

    /// <summary>
    /// Besides the card's own effects, a Pyreborne-style grafted equipment counts when the upgrade
    /// of its first effect carries a character trigger with a hoard-adjusting effect. Only that
    /// first effect is inspected.
    /// </summary>
    public bool HasDragonsHoardCardEffect()
    {
        foreach (var cardEffectState in effects)
        {
            if (cardEffectState.GetCardEffect() is IDragonsHoardCardEffect)
                return true;
        }
        
        var graftedEquipment = GetCardStateModifiers().GraftedEquipmentCardState;
        if (graftedEquipment != null && graftedEquipment.GetClassStyle() == ClassCardStyle.Pyreborne)
        {
            List<CardEffectState> graftedCardEffects = graftedEquipment.GetEffectStates();
            if (graftedCardEffects.Count > 0)
            {
                CardUpgradeData cardUpgradeData = graftedCardEffects[0].GetParamCardUpgradeData();
                if (cardUpgradeData != null)
                {
                    foreach (CharacterTriggerData characterTriggerData in cardUpgradeData.GetCharacterTriggerUpgrades())
                    {
                        foreach (CardEffectData cardEffectData in characterTriggerData.GetEffects())
                        {
                            if (cardEffectData.GetEffectStateName() == "CardEffectAdjustDragonsHoard"
                                || cardEffectData.GetEffectStateName() == "CardEffectAdjustDragonsHoardPerStatusEffect")
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        
        return false;
    }

    public bool HasForgeCardEffect()
    {
        foreach (var cardEffectState in effects)
        {
            if (cardEffectState.GetCardEffect() is ICardEffectForge)
                return true;
        }
        
        return false;
    }

    public bool HasMoonPhaseCardEffect()
    {
        // True for a moon-phase trait; for a moon-phase effect; for an effect upgrade with a
        // moon-phase character trigger or an always-active new-moon room modifier; for an
        // unpurified spawned character with a phase-shift trigger; or for a LunaCoven grafted
        // equipment whose first upgrade has one.
        if (HasTrait<IMoonPhaseCardTrait>())
            return true;

        foreach (var cardEffectState in effects)
        {
            if (cardEffectState.GetCardEffect() is IMoonPhaseCardEffect)
                return true;

            // We don't include permanent card changes bc then every card resets the tooltip
            // after a scenario (e.g. every Dog would reset Luna Provider to level 1).
            
            var cardUpgrade = cardEffectState.GetParamCardUpgradeData();
            if (cardUpgrade != null)
            {
                if (cardUpgrade.HasMoonPhaseCharacterTrigger())
                {
                    return true;
                }
                if (cardUpgrade.HasRoomStateModifier<RoomStateNewMoonAlwaysActiveModifier>())
                {
                    return true;
                }
            }
            
            var character = cardEffectState.GetParamCharacterData();
            if (character != null && !IsPurified)
            {
                foreach (var trigger in character.GetTriggers())
                {
                    if (trigger.GetTrigger().GetIsMoonPhaseShiftTrigger())
                    {
                        return true;
                    }
                }
            }
        }
        
        var graftedEquipment = GetCardStateModifiers().GraftedEquipmentCardState;
        if (graftedEquipment != null && graftedEquipment.GetClassStyle() == ClassCardStyle.LunaCoven)
        {
            List<CardEffectState> graftedCardEffects = graftedEquipment.GetEffectStates();
            if (graftedCardEffects.Count > 0)
            {
                CardUpgradeData cardUpgradeData = graftedCardEffects[0].GetParamCardUpgradeData();
                if (cardUpgradeData != null)
                {
                    foreach (CharacterTriggerData characterTriggerData in cardUpgradeData.GetCharacterTriggerUpgrades())
                    {
                        if (characterTriggerData.GetTrigger().GetIsMoonPhaseShiftTrigger())
                        {
                            return true;
                        }
                    }
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// Scans every effect's upgrade, effect data and spawned character for corruption-related
    /// content, then the traits. The first hit returns true.
    /// </summary>
    public bool HasChargedEchoCardEffect()
    {
        foreach (var cardEffectState in effects)
        {
            var cardUpgrade = cardEffectState.GetParamCardUpgradeData();
            if (cardUpgrade != null)
            {
                if (cardUpgrade.HasRoomStateModifier<RoomStateSelfDamagePerCorruptionModifier>()
                    || cardUpgrade.HasRoomStateModifier<RoomStateCorruptionModifier>()
                    || cardUpgrade.HasTrait<CardTraitCorruptState>())
                {
                    return true;
                }
                if (cardUpgrade.GetUnitAbilityUpgrade() != null)
                {
                    foreach (CardTraitData cardTraitData in cardUpgrade.GetUnitAbilityUpgrade().GetTraits())
                    {
                        if (cardTraitData.GetTraitStateName() == "CardTraitCorruptRestricted")
                        {
                            return true;
                        }
                    }
                }
                if (HasChargedEchoCharacterTrigger(cardUpgrade.GetCharacterTriggerUpgrades()))
                {
                    return true;
                }
            }
            
            if (HasChargedEchoCardEffectData(cardEffectState))
                return true;
            
            if (HasChargedEchoCharacterData(cardEffectState.GetParamCharacterData()))
                return true;
        }
        
        if (HasChargedEchoCardTraitState())
            return true;
        
        return false;
    }

    /// <summary>
    /// Reads combinedTraits directly instead of through GetTraitStates, so it sees the list as of
    /// the last rebuild or in-place edit.
    /// </summary>
    private bool HasChargedEchoCardTraitState() 
    { 
        foreach (var cardTrait in combinedTraits)
        {
            if (cardTrait is CardTraitCorruptRestricted || cardTrait is CardTraitCorruptState)
                return true;
            if (cardTrait is CardTraitScalingAddStatusEffect || cardTrait is CardTraitScalingAddDamage || cardTrait is CardTraitScalingUpgradeUnitAttack || cardTrait is CardTraitScalingUpgradeUnitHealth)
            {
                if (cardTrait.GetParamTrackedValue() == CardStatistics.TrackedValueType.CorruptionInTargetRoom)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Purified cards and null characters return false. Otherwise it checks the character's
    /// triggers, then the unit ability card's scaling traits that track corruption in the target
    /// room.
    /// </summary>
    private bool HasChargedEchoCharacterData(CharacterData character)
    {
        if (character != null && !IsPurified)
        {
            if (HasChargedEchoCharacterTrigger(character.GetTriggers()))
            {
                return true;
            }
            CardData unitAbilityCardData = character.GetUnitAbilityCardData();
            if (unitAbilityCardData != null)
            {
                foreach (CardTraitData cardTraitData in unitAbilityCardData.GetTraits())
                {
                    if (cardTraitData.GetTraitStateName() == "CardTraitScalingUpgradeUnitAttack"
                        || cardTraitData.GetTraitStateName() == "CardTraitScalingUpgradeUnitHealth")
                    {
                        if (cardTraitData.GetParamTrackedValue() == CardStatistics.TrackedValueType.CorruptionInTargetRoom)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Corruption-adjusting effects always count. Status add and remove effects count only for the
    /// corrupt_poison or hatch status ids.
    /// </summary>
    private bool HasChargedEchoCardEffectData(CardEffectState effectState)
    {
        if (effectState.GetSourceCardEffectData().GetEffectStateName() == "CardEffectAdjustCorruption"
            || effectState.GetSourceCardEffectData().GetEffectStateName() == "CardEffectAddPermanentCorruption")
        {
            return true;
        }
        if (effectState.GetSourceCardEffectData().GetEffectStateName() == "CardEffectAddStatusEffect" 
            || effectState.GetSourceCardEffectData().GetEffectStateName() == "CardEffectRemoveStatusEffect")
        {
            foreach (var status in effectState.GetSourceCardEffectData().GetParamStatusEffects())
            {
                if (status.statusId == "corrupt_poison" || status.statusId == "hatch")
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Applies the same rules as HasChargedEchoCardEffectData to every effect of every trigger, and
    /// also counts triggers that are charged-echo triggers themselves.
    /// </summary>
    private bool HasChargedEchoCharacterTrigger(IReadOnlyList<CharacterTriggerData> characterTriggers)
    {
        foreach (var characterTrigger in characterTriggers)
        {
            if (characterTrigger.GetTrigger().GetIsChargedEchoTrigger())
            {
                return true;
            }
            foreach (var cardEffectData in characterTrigger.GetEffects())
            {
                if (cardEffectData.GetEffectStateName() == "CardEffectAdjustCorruption")
                {
                    return true;
                }
                if (cardEffectData.GetEffectStateName() == "CardEffectAddStatusEffect" ||
                    cardEffectData.GetEffectStateName() == "CardEffectRemoveStatusEffect")
                {
                    foreach (var status in cardEffectData.GetParamStatusEffects())
                    {
                        if (status.statusId == "corrupt_poison" || status.statusId == "hatch")
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    public bool TryGetCardEffect<T>(out T cardEffectOut) where T : ICardEffect
    {
        return effects.TryGetCardEffect(out cardEffectOut);
    }

    public bool TryGetCardEffectState<T>(out T cardEffectOut, out CardEffectState cardEffectStateOut) where T : ICardEffect
    {
        return effects.TryGetCardEffectState(out cardEffectOut, out cardEffectStateOut);
    }

    public string GetCurrentTraitEffectText(CardStatistics cardStatistics, SaveManager saveManager)
    {
        // Sacrifice cards never get trait effect text.
        if (IsSacrificeCard())
            return string.Empty;

        StringBuilder stringBuilder = new StringBuilder();

        RelicManager relicManager = AllGameManagers.Instance?.GetRelicManager();
        foreach (var trait in GetTraitStates())
        {
            if (trait.GetEffectTextSuppressed())
                continue;

            // Each non-suppressed, non-empty text is wrapped with the TextFormat_Period format and
            // followed by a space, so a non-empty result ends with a trailing space.
            string traitEffectText = trait.GetCurrentEffectText(cardStatistics, saveManager, relicManager);

            if (!string.IsNullOrEmpty(traitEffectText))
            {
                traitEffectText = string.Format("TextFormat_Period".Localize(), traitEffectText);

                stringBuilder.Append(traitEffectText);
                stringBuilder.Append(" ");
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Non-monster cards get their card type's text. Monster cards get the subtypes of the first
    /// spawn-monster effect that has character data, or an empty string if there is none.
    /// </summary>
    public void GetCardTypeCardText(out string outCardText)
    {
        using var _ = GenericPools.GetStringBuilder(out StringBuilder stringBuilder);
        if (cardType != CardType.Monster)
        {
            stringBuilder = new StringBuilder(cardType.GetCardText());
        }
        else
        {
            foreach (CardEffectState cardEffectState in effects)
            {
                if (cardEffectState.GetCardEffect() is CardEffectSpawnMonster)
                {
                    CharacterData spawnedCharacter = cardEffectState.GetParamCharacterData();
                    if (spawnedCharacter != null)
                    {
                        CharacterData.GetLocalizedSubtypes(spawnedCharacter.GetSubtypes(), stringBuilder);
                        break;
                    }
                }
            }
        }

        outCardText = stringBuilder.ToString();
    }

    /// <summary>
    /// Card effects are searched before trigger effects, and the first spawner found wins. Only
    /// base and merge triggers are searched, not upgradeTriggers.
    /// </summary>
    public CharacterData GetSpawnCharacterData()
    {
        if (effects != null)
        {
            foreach (var effect in effects)
            {
                if (IsCharacterSpawnEffect(effect.GetCardEffect()))
                {
                    return effect.GetParamCharacterData();
                }
            }
        }

        if (triggers != null)
        {
            foreach (var trigger in triggers)
            {
                foreach (var triggerCardEffect in trigger.GetCardEffectParams())
                {
                    if (IsCharacterSpawnEffect(triggerCardEffect.GetCardEffect()))
                    {
                        return triggerCardEffect.GetParamCharacterData();
                    }
                }
            }
        }

        return null;
    }
    
    /// <summary>
    /// Prefers the grafted state stored on the permanent modifiers. Otherwise, for unpurified
    /// cards, each call builds a new CardState from the spawned character's grafted equipment data,
    /// without starting upgrades and without storing it on this card.
    /// </summary>
    public bool TryGetGraftedEquipment(out CardState value, SaveManager saveManager)
    {
        value = null;
        var graftedEquipment = cardModifiers.GraftedEquipmentCardState;
        if (graftedEquipment != null)
        {
            value = graftedEquipment;
        }
        else
        {
            var spawnCharacter = GetSpawnCharacterData();
            if (spawnCharacter != null && !IsPurified)
            {
                var graftedEquipmentData = spawnCharacter.GetGraftedEquipment();
                if (graftedEquipmentData != null)
                {
                    var cardState = new CardState();
                    cardState.Setup(graftedEquipmentData, saveManager, false, false);
                    value = cardState;
                }
            }
        }

        return value != null;
    }

    /// <summary>
    /// Clears the list, then adds the upgrade data of every attach-equipment effect that has one.
    /// </summary>
    public void GetUpgradeCharacterDatas(List<CardUpgradeData> upgradeDatasResult)
    {
        upgradeDatasResult.Clear();

        if (effects != null)
        {
            foreach (CardEffectState effect in effects)
            {
                if (effect.GetCardEffect() is CardEffectAttachEquipment)
                {
                    CardUpgradeData upgradeData = effect.GetParamCardUpgradeData();
                    if (upgradeData != null)
                    {
                        upgradeDatasResult.Add(upgradeData);
                    }
                }
            }
        }
    }

    public CoreSoundEffectData GetCoreSoundEffectData()
    {
        return soundEffectData;
    }

    public List<string> GetCardLoreTooltipKeys()
    {
        return cardLoreTooltipKeys;
    }

    /// <summary>
    /// Use when An Enkindled flips a character and their card art changes after
    /// loading the card state from a save.
    /// </summary>
    public void RefetchAssets(CardData cardData)
    {
        // Only the art prefab and edge VFX are refreshed; the sprite and sound data keep their
        // values from Setup.
        if (cardData != null)
        {
            cardData.GetCardArtPrefabVariant(out cardArtPrefabVariant);
            cardData.GetSpecialEdgeVfxPrefab(out specialEdgeVfxPrefab);
        }
    }

    public void ApplyPermanentUpgrade(CardUpgradeState upgradeState, SaveManager saveManager, bool ignoreUpgradeAnimation = false, string id = null)

    {
        // Order: optional animation dispatch; trait changes and upgrade triggers; magic-power
        // scaling; storing the upgrade; damage text when damage is modified; removing upgrades
        // this one supersedes; body text. Scaling changes the state in place, so damage 3 with
        // multiplier 2 is stored as 6.
        Info(LogGroups.Gameplay, "Card upgrade " + upgradeState.GetAssetName() + " for " + GetAssetName());

        if (ignoreUpgradeAnimation == false)
        {
            CardAnimator.CardUpgradeAnimationInfo cardUpgradeAnimationInfo =
                new CardAnimator.CardUpgradeAnimationInfo(this, upgradeState);
            CardAnimator.DoAddRecentCardUpgrade.Dispatch(cardUpgradeAnimationInfo);
        }

        SetupTraitUpgrades(upgradeState);
        SetupTriggers(upgradeState.GetCardTriggerUpgrades(), upgradeTriggers, saveManager, id);

        var cardStateModifiers = GetCardStateModifiers();
        if (cardStateModifiers != null)
        {
            // Scale the attack damage and additional healing of the upgrade state by magic power.
            upgradeState.SetAttackDamage(upgradeState.GetAttackDamage() * GetMagicPowerMultiplierFromTraits());
            upgradeState.SetAdditionalHeal(upgradeState.GetAdditionalHeal() * GetMagicPowerMultiplierFromTraits());

            cardStateModifiers.AddUpgrade(upgradeState);
            if (cardStateModifiers.HasModifiedDamage())
                UpdateDamageText();
            RemoveRelevantUpgrades(upgradeState, cardStateModifiers);
            UpdateCardBodyText();
        }
    }

    /// <summary>
    /// Only when the temporary modifiers accept the upgrade are its triggers installed, superseded
    /// upgrades removed and the text regenerated. There is no trait setup, scaling or animation on
    /// this path.
    /// </summary>
    public bool ApplyTemporaryUpgrade(CardUpgradeState upgradeState, SaveManager saveManager = null, string id = null)
    {
        var cardStateModifiers = GetTemporaryCardStateModifiers();
        if (cardStateModifiers != null)
        {
            if (cardStateModifiers.AddUpgrade(upgradeState))
            {
                SetupTriggers(upgradeState.GetCardTriggerUpgrades(), upgradeTriggers, saveManager, id);

                RemoveRelevantUpgrades(upgradeState, cardStateModifiers);
                UpdateCardBodyText();
                return true;
            }
        }
        
        return false;
    }
    
    public bool RemoveUpgrade(CardUpgradeState upgradeStateToRemove, CardStateModifiers modifiers, string id = null) {
        return RemoveUpgrade(upgradeStateToRemove.GetCardUpgradeDataId(), modifiers, id);
    }

    /// <summary>
    /// Acts on the first upgrade with this data id only. Its trait changes are undone, its triggers
    /// leave upgradeTriggers (only those tagged with id when one is given), and then the modifiers
    /// drop it. Returns false if no upgrade matches.
    /// </summary>
    public bool RemoveUpgrade(string cardUpgradeDataId, CardStateModifiers modifiers, string id = null) {
        var cardUpgrades = modifiers.GetCardUpgrades();
        for (int i = 0; i < cardUpgrades.Count; i++) {
            var cardUpgradeState = cardUpgrades[i];
            if (cardUpgradeState.GetCardUpgradeDataId() == cardUpgradeDataId)
            {
                RemoveTraitUpgrades(cardUpgradeState);
                RemoveTriggers(cardUpgradeState.GetCardTriggerUpgrades(), upgradeTriggers, id);
                modifiers.RemoveUpgrade(cardUpgradeState);
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// An out-of-range index returns false. Unlike the id overloads, this removes only the triggers
    /// and the modifier entry; trait changes are not undone here.
    /// </summary>
    public bool RemoveUpgrade(int index, CardStateModifiers modifiers)
    {
        List<CardUpgradeState> cardUpgrades = modifiers.GetCardUpgrades();
        if (index >= 0 && index < cardUpgrades.Count)
        {
            RemoveTriggers(cardUpgrades[index].GetCardTriggerUpgrades(), upgradeTriggers);
            modifiers.RemoveUpgrade(index);
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Matches by upgrade data id across permanent and then temporary upgrades.
    /// </summary>
    public bool HasUpgrade(CardUpgradeData upgradeData)
    {
        var permanentUpgrades = GetCardStateModifiers().GetCardUpgrades();
        foreach (CardUpgradeState upgradeState in permanentUpgrades)
        {
            if (upgradeState.GetCardUpgradeDataId() == upgradeData.GetID())
            {
                return true;
            }
        }
        
        var temporaryUpgrades = GetTemporaryCardStateModifiers().GetCardUpgrades();
        foreach (CardUpgradeState upgradeState in temporaryUpgrades)
        {
            if (upgradeState.GetCardUpgradeDataId() == upgradeData.GetID())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For each upgrade listed for removal, drops the first existing upgrade with a matching asset
    /// key, together with its triggers. The break stops the inner loop right after removing, so the
    /// collection is not enumerated after it changes.
    /// </summary>
    public void RemoveRelevantUpgrades(CardUpgradeState upgradeState, CardStateModifiers modifiers)
    {
        if (upgradeState.GetUpgradesToRemove().Count > 0)
        {
            foreach (CardUpgradeData upgradeToRemove in upgradeState.GetUpgradesToRemove())
            {
                foreach (CardUpgradeState existingUpgradeState in modifiers.GetCardUpgrades())
                {
                    if (existingUpgradeState.GetAssetName() == upgradeToRemove.GetAssetKey())
                    {
                        RemoveTriggers(existingUpgradeState.GetCardTriggerUpgrades(), upgradeTriggers);
                        modifiers.RemoveUpgrade(existingUpgradeState);
                        break;
                    }
                }
            }
        }
    }

    public void RemoveEarlierTreeUpgrades(CardUpgradeState upgradeState, CardUpgradeTreeData upgradeTree)
    {
        CardStateModifiers cardStateModifiers = GetCardStateModifiers();
        if (cardStateModifiers != null)
        {
            // Works on a pooled copy because TryMoveAndReplaceUpgradeState changes the real
            // permanent list while this loop runs.
            using var _ = GenericPools.GetList(out List<CardUpgradeState> permanentUpgrades, cardStateModifiers.GetCardUpgrades());
            using var __ = GenericPools.GetList(out List<string> previousUpgradeIds);

            upgradeTree.GetIdsOfPreviousUpgrades(previousUpgradeIds, upgradeState);

            for (int i = permanentUpgrades.Count - 1; i >= 0; i--)
            {
                string previousUpgradeId = permanentUpgrades[i].GetCardUpgradeDataId();
                if (previousUpgradeIds.Contains(previousUpgradeId))
                {
                    // small hack to make sure the order of effect is maintained when possible
                    cardStateModifiers.TryMoveAndReplaceUpgradeState(upgradeState, permanentUpgrades[i]);
                }
            }
        }
    }
    
    public void MergeEarlierTreeUpgrades(CardUpgradeState upgradeState, CardUpgradeTreeData upgradeTree)
    {
        CardStateModifiers cardStateModifiers = GetCardStateModifiers();
        if (cardStateModifiers != null)
        {
            // Merges every earlier tree upgrade still present into upgradeState, walking backwards
            // over a pooled copy of the permanent list; the earlier upgrades are not removed here.
            using var _ = GenericPools.GetList(out List<CardUpgradeState> permanentUpgrades, cardStateModifiers.GetCardUpgrades());
            using var __ = GenericPools.GetList(out List<string> previousUpgradeIds);

            upgradeTree.GetIdsOfPreviousUpgrades(previousUpgradeIds, upgradeState);

            for (int i = permanentUpgrades.Count - 1; i >= 0; i--)
            {
                string previousUpgradeId = permanentUpgrades[i].GetCardUpgradeDataId();
                if (previousUpgradeIds.Contains(previousUpgradeId))
                {
                    upgradeState.MergePreviousUpgrade(permanentUpgrades[i]);
                }
            }
        }
    }

    /// <summary>
    /// Per trait: a missing trait is added. A Cumulative trait adds another instance. ParamInt adds
    /// 1 to each existing instance's param. ParamIntLargest replaces the existing trait only when
    /// the new param is bigger, so existing 2 and new 5 replaces, while new 1 keeps 2. With
    /// AvoidClobbering, the param modes are skipped and each addition or removal is recorded for
    /// RemoveTraitUpgrades.
    /// </summary>
    public void SetupTraitUpgrades(CardUpgradeState upgradeState)
    {
        upgradeState.ClearTraitsModified();

        foreach (var traitData in upgradeState.GetTraitDataUpgrades())
        {
            var traitStateName = traitData.GetTraitStateName();
            
            // brand-new trait (or previously deleted)
            if (!HasTrait(TypeNameCache.GetType(traitStateName)))
            {
                var didAdd = AddTrait(traitData);
                if (didAdd && upgradeState.GetAvoidClobberingExistingTraits())
                {
                    upgradeState.SetTraitModified(traitStateName);
                }
            }
            // existing trait that stacks with other instances of itself
            else if (traitData.GetStackMode() == CardTraitData.StackMode.Cumulative)
            {
                var didAdd = AddTrait(traitData);
                if (didAdd && upgradeState.GetAvoidClobberingExistingTraits())
                {
                    upgradeState.SetTraitModified(traitStateName);
                }
            }
            // existing trait that increments its param int (nonstacking)
            else if (traitData.GetStackMode() == CardTraitData.StackMode.ParamInt)
            {
                if (!upgradeState.GetAvoidClobberingExistingTraits())
                {
                    var existingTraits = GetTraitStates();
                    foreach (var state in existingTraits)
                    {
                        if (state.GetTraitStateName() == traitStateName)
                        {
                            var currentValue = state.GetParamInt();
                            state.SetParamInt(currentValue + 1);
                        }
                    }
                }
            }
            // existing trait that only gets overridden if the new one is bigger
            else if (traitData.GetStackMode() == CardTraitData.StackMode.ParamIntLargest)
            {
                if (!upgradeState.GetAvoidClobberingExistingTraits())
                {
                    var newValue = traitData.GetParamInt();
                    var existingTraits = GetTraitStates();
                    foreach (var state in existingTraits)
                    {
                        if (state.GetTraitStateName() == traitStateName)
                        {
                            var currentValue = state.GetParamInt();
                            if (newValue > currentValue)
                            {
                                RemoveTrait(traitStateName);
                                AddTrait(traitData);
                            }

                            break;
                        }
                    }
                }
            }
        }

        // Listed removals apply only to traits whose exact type is present; non-removable traits
        // stay.
        foreach (var traitName in upgradeState.GetRemoveTraitUpgrades())
        {
            if (HasTrait(TypeNameCache.GetType(traitName)))
            {
                var didRemove = RemoveTrait(traitName);
                if (didRemove && upgradeState.GetAvoidClobberingExistingTraits())
                {
                    upgradeState.SetTraitModified(traitName);
                }
            }
        }

        RefreshCombinedCardTraits();
    }

    /// <summary>
    /// Without AvoidClobbering, removes every named trait the card has, whoever added it. With it,
    /// only traits recorded as modified by this upgrade are removed. No dummy is left in their
    /// place.
    /// </summary>
    public void RemoveTraitUpgrades(CardUpgradeState upgradeState)
    {
        foreach (var traitData in upgradeState.GetTraitDataUpgrades())
        {
            var traitStateName = traitData.GetTraitStateName();
            var traitStateType = TypeNameCache.GetType(traitStateName);

            if (!upgradeState.GetAvoidClobberingExistingTraits() || upgradeState.GetTraitWasModified(traitStateName))
            {
                if (HasTrait(traitStateType))
                {
                    RemoveTrait(traitStateName, false);
                }
            }
        }

        upgradeState.ClearTraitsModified();

        RefreshCombinedCardTraits();
    }

    /// <summary>
    /// Public entry point; new trigger states always go to upgradeTriggers.
    /// </summary>
    public void SetupTriggers(List<CardTriggerEffectData> triggersData, SaveManager saveManager = null, string triggerId = null)
    {
        SetupTriggers(triggersData, upgradeTriggers, saveManager, triggerId);
    }

    /// <summary>
    /// Each data item gets a new state set up against this card. The optional id tags the new
    /// states so RemoveTriggers can later remove only the triggers with that id.
    /// </summary>
    private void SetupTriggers(List<CardTriggerEffectData> triggersData, List<CardTriggerEffectState> triggersList, SaveManager saveManager = null, string triggerId = null)
    {
        foreach (var triggerData in triggersData)
        {
            CardTriggerEffectState newTriggerState = new CardTriggerEffectState();
            newTriggerState.Setup(triggerData, this, saveManager);
            triggersList.Add(newTriggerState);
            if (triggerId != null)
            {
                newTriggerState.SetTriggerId(triggerId);
            }
        }
    }

    /// <summary>
    /// Removes every instance matching each data item, so two states from the same data both go;
    /// when triggerId is given, only states tagged with it. Matches are gathered first to avoid
    /// changing the list while enumerating it.
    /// </summary>
    private void RemoveTriggers(List<CardTriggerEffectData> triggersData, List<CardTriggerEffectState> triggersList, string triggerId = null)
    {
        foreach (var triggerData in triggersData)
        {
            List<CardTriggerEffectState> toRemove = new List<CardTriggerEffectState>();
            foreach (var trigger in triggersList)
            {
                if (trigger.IsTriggerData(triggerData) && (triggerId == null || triggerId == trigger.GetTriggerId()))
                {
                    toRemove.Add(trigger);
                }
            }

            foreach (var trigger in toRemove)
            {
                triggersList.Remove(trigger);
            }
        }
    }

    /// <summary>
    /// Replays trait changes and triggers for stored upgrades. Starting upgrades are applied only
    /// when card data is given and the flag is set.
    /// </summary>
    private void SetupCardModifierUpgrades(CardStateModifiers cardStateModifiers, CardData cardData = null, bool setupStartingUpgrade = false, SaveManager saveManager = null)
    {
        foreach (var upgradeState in cardStateModifiers.GetCardUpgrades())
        {
            SetupTraitUpgrades(upgradeState);
            SetupTriggers(upgradeState.GetCardTriggerUpgrades(), upgradeTriggers, saveManager);
        }

        if (setupStartingUpgrade && cardData != null)
        {
            foreach (var upgradeData in cardData.GetUpgradeData())
            {
                CardUpgradeState newUpgradeState = new CardUpgradeState();
                newUpgradeState.Setup(upgradeData);
                ApplyPermanentUpgrade(newUpgradeState, saveManager, true);
            }
        }
    }
    
    /// <summary>
    /// Card traits are added first, then merged traits, which skip names already present.
    /// </summary>
    private void SetupTraits(CardData cardData, SaveManager saveManager)
    {
        List<CardTraitData> cardDataTraits = cardData.GetTraits();
        for (var i = 0; i < cardDataTraits.Count; i++)
        {
            var cardTraitData = cardDataTraits[i];
            AddTrait(cardTraitData);
        }

        var mergeCardTraits = cardModifiers.GetMergeCardTraits(saveManager);
        foreach (var cardTraitData in mergeCardTraits)
        {
            AddMergedTrait(cardTraitData);
        }

        RefreshCombinedCardTraits();
    }

    /// <summary>
    /// Creates the state by reflection from the type named in the data, which must resolve to a
    /// CardTraitState subclass with a public parameterless constructor.
    /// </summary>
    private CardTraitState GetNewCardTraitState(CardTraitData traitData, bool isTempReplacement = false)
    {
        CardTraitState newCardTraitState = (CardTraitState)Activator.CreateInstance(TypeNameCache.GetType(traitData.GetTraitStateName()));
        newCardTraitState.Setup(traitData, this, isTempReplacement);
        return newCardTraitState;
    }

    private void SetupStartingUpgrades(CardData cardData)
    {
        foreach (var upgradeData in cardData.GetUpgradeData())
        {
            startingUpgrades.Add(upgradeData);
        }
    }

    /// <summary>
    /// Purified cards keep only spawn-monster effects from the card data; merge effects are always
    /// appended afterwards.
    /// </summary>
    private void SetupEffects(CardData cardData, SaveManager saveManager, bool setPurified)
    {
        List<CardEffectData> cardDataEffects = cardData.GetEffects();
        for (var i = 0; i < cardDataEffects.Count; i++)
        {
            if (setPurified && cardDataEffects[i].GetEffectStateName() != nameof(CardEffectSpawnMonster))
                continue;

            var cardEffectData = cardDataEffects[i];
            CardEffectState newEffect = new CardEffectState();
            newEffect.Setup(cardEffectData, this, saveManager);
            effects.Add(newEffect);
        }

        AddAllMergeEffects(saveManager);
    }

    /// <summary>
    /// Merge effects go through AddAllMergeEffects and merge triggers go straight into triggers,
    /// after which traits are refreshed.
    /// </summary>
    private void SetupMergeCards(CardStateModifiers cardStateModifiers, SaveManager saveManager)
    {
        AddAllMergeEffects(saveManager);
        foreach (var cardTraitData in cardStateModifiers.GetMergeCardTraits(saveManager))
        {
            AddMergedTrait(cardTraitData);
        }

        foreach (var cardEffectTriggerData in cardModifiers.GetMergeCardTriggers(saveManager))
        {
            CardTriggerEffectState triggerEffect = new CardTriggerEffectState();
            triggerEffect.Setup(cardEffectTriggerData, this, saveManager);
            triggers.Add(triggerEffect);
        }
        
        RefreshCombinedCardTraits();
    }

    /// <summary>
    /// One collected line of upgrade trait text. isDup marks entries folded into an earlier entry
    /// with the same trait name.
    /// </summary>
    private class CardTraitTextInfo
    {
        public CardTraitState cardTraitState;
        public CardUpgradeState cardUpgradeState;
        public bool fromTempModifier;
        public bool isDup;

        public CardTraitTextInfo(CardTraitState setCardTraitState, CardUpgradeState setCardUpgradeState, bool setFromTempModifier, bool setIsDup)
        {
            cardTraitState = setCardTraitState;
            cardUpgradeState = setCardUpgradeState;
            fromTempModifier = setFromTempModifier;
            isDup = setIsDup;
        }
    }

    /// <summary>
    /// For each trait added by an upgrade, skips removed, Corrupt and trait-removing entries, and
    /// maps it through any permanent trait replacement. If the replacement trait is already present
    /// it is skipped, as its text appears elsewhere. For permanent modifiers, traits removed by any
    /// upgrade are skipped. A throwaway state is built to get the text, and empty text is dropped.
    /// </summary>
    private void CollectBodyTraitUpgradeText(CardStateModifiers modifiers, bool areTempModifiers,
        List<CardTraitTextInfo> collectedCardTraitTextInfos, HashSet<Type> removedTraits)
    {
        if (modifiers == null || modifiers.GetCardUpgrades() == null)
            return;

        foreach (CardUpgradeState cardUpgradeState in modifiers.GetCardUpgrades())
        {
            

            foreach (var traitData in cardUpgradeState.GetTraitDataUpgrades())
            {
                Type traitType = TypeNameCache.GetType(traitData.GetTraitStateName());

                if (traitData.GetTraitIsRemovable() && removedTraits.Contains(traitType))
                    continue;

                if (traitType == typeof(CardTraitCorruptState))
                    continue; // no extra text appears for this trait

                Type replacementTraitType = TypeNameCache.GetType(traitData.GetTraitStateName());
                foreach (CardStateModifiers.CardTraitReplacements traitReplacement in cardModifiers.GetTraitReplacements())
                {
                    string originalTrait = traitReplacement.oldTrait;
                    string newTrait = traitReplacement.newTrait;
                    if (traitData.GetTraitStateName() != originalTrait)
                        continue;

                    replacementTraitType = TypeNameCache.GetType(newTrait);
                    break;
                }
                if (replacementTraitType == traitType && areTempModifiers)
                {
                    foreach (CardStateModifiers.CardTraitReplacements traitReplacement in GetCardStateModifiers().GetTraitReplacements())
                    {
                        string originalTrait = traitReplacement.oldTrait;
                        string newTrait = traitReplacement.newTrait;
                        if (traitData.GetTraitStateName() != originalTrait)
                            continue;

                        replacementTraitType = TypeNameCache.GetType(newTrait);
                        break;
                    }
                }
                

                if (replacementTraitType != traitType && HasTrait(replacementTraitType))
                {
                    // replacement is handled somewhere else
                    continue;
                }
                traitType = replacementTraitType;

                if (cardUpgradeState.GetRemoveTraitUpgrades().Contains(traitData.GetTraitStateName()))
                    continue; // This trait upgrade is removing a trait, not adding it.

                if (!areTempModifiers && 
                    (IsUpgradeRemovedTrait(traitType, cardModifiers) || IsUpgradeRemovedTrait(traitType, temporaryCardModifiers)))
                    continue;

                var cardTraitState = (CardTraitState) Activator.CreateInstance(traitType);
                cardTraitState.Setup(traitData, this, false);
                string cardText = cardTraitState.GetCardText();

                if (string.IsNullOrEmpty(cardText))
                    continue;

                collectedCardTraitTextInfos.Add(
                    new CardTraitTextInfo(cardTraitState, cardUpgradeState, areTempModifiers, false)
                );
            }
        }
    }

    /// <summary>
    /// Pairwise de-duplication by trait state name: the first occurrence survives and later ones
    /// are marked isDup. For ParamInt traits each duplicate adds 1 to the survivor's param, so
    /// three copies with param 1 render once with param 3.
    /// </summary>
    private void SetupBodyTraitUpgradeText(StringBuilder stringBuilder, List<CardTraitTextInfo> collectedCardTraitTextInfos)
    {
        for (int i = 0; i < collectedCardTraitTextInfos.Count; i++)
        {
            if (collectedCardTraitTextInfos[i].isDup)
                continue;

            CardTraitState srcCardTraitState = collectedCardTraitTextInfos[i].cardTraitState;

            for (int j = 0; j < collectedCardTraitTextInfos.Count; j++)
            {
                if (collectedCardTraitTextInfos[j].isDup)
                    continue;

                CardTraitState dupCardTraitState = collectedCardTraitTextInfos[j].cardTraitState;

                if (i == j || srcCardTraitState.GetTraitStateName() != dupCardTraitState.GetTraitStateName())
                    continue;
                
                if (srcCardTraitState.GetStackMode() == CardTraitData.StackMode.ParamInt)
                {
                    var intValue = srcCardTraitState.GetParamInt();
                    srcCardTraitState.SetParamInt(intValue + 1);
                }

                collectedCardTraitTextInfos[j].isDup = true;
            }
        }

        foreach (var cardTraitTextInfo in collectedCardTraitTextInfos)
        {
            if (!cardTraitTextInfo.isDup)
            {
                bool useUpgradeHighlightTextTags = cardTraitTextInfo.cardUpgradeState != null ? cardTraitTextInfo.cardUpgradeState.GetUseUpgradeHighlightTextTags() : false;
                CardTextHelper.AppendCardTraitOrAbility(stringBuilder, CardTextHelper.FormatTextAsUpgrade(cardTraitTextInfo.cardTraitState.GetCardText(), cardTraitTextInfo.fromTempModifier, useUpgradeHighlightTextTags));
            }
        }
    }

    /// <summary>
    /// Reports the first upgrade that grants the status id, along with its highlight flag.
    /// </summary>
    private bool CheckStatusEffectInModifiers(StatusEffectStackData checkStatus, 
        CardStateModifiers stateModifiers, out bool useUpgradeHighlightTextTags)
    {
        foreach (CardUpgradeState cardUpgradeState in stateModifiers.GetCardUpgrades())
        {
            if (cardUpgradeState.HasStatusEffect(checkStatus.statusId))
            {
                useUpgradeHighlightTextTags = cardUpgradeState.GetUseUpgradeHighlightTextTags();
                return true;
            }
        }
        useUpgradeHighlightTextTags = false;
        return false;
    }

    /// <summary>
    /// A status granted by a permanent upgrade gets permanent upgrade formatting; otherwise one
    /// granted by a temporary upgrade gets temporary formatting; any other status gets plain text.
    /// </summary>
    private void SetupBodyStatusEffectsText(StringBuilder stringBuilder, CardStateModifiers modifiers, CardStateModifiers temporaryModifiers)
    {
        if (!IsSpawnerCard() && !IsEquipmentCard())
            return;

        using var _ = GenericPools.GetList(out List<StatusEffectStackData> cardStatusEffects);
        if (!TryGetStatusEffects(cardStatusEffects, HasDualityStatusEffect()))
            return;

        foreach (var effect in cardStatusEffects)
        {
            if (CheckStatusEffectInModifiers(effect, modifiers, out bool useUpgradeHighlightTextTags))
            {
                CardTextHelper.SetStatusEffectsUpgradeText(this, stringBuilder, effect, false, useUpgradeHighlightTextTags);
            }
            else if (CheckStatusEffectInModifiers(effect, temporaryModifiers, out useUpgradeHighlightTextTags))
            {
                CardTextHelper.SetStatusEffectsUpgradeText(this, stringBuilder, effect, true, useUpgradeHighlightTextTags);
            }
            else
            {
                CardTextHelper.SetUnupgradedStatusEffectText(this, stringBuilder, effect, out var _);
            }

        }
    }

    public bool TryGetStatusEffects(List<StatusEffectStackData> result)
    {
        return TryGetStatusEffects(result, false);
    }

    /// <summary>
    /// Returns false and leaves result untouched unless the card is equipment, or a spawner with
    /// character data. The character's starting statuses are copied (skipped when purified) and
    /// doubled for duality-affected ids when requested. They are then merged with permanent and
    /// then temporary upgrade statuses and appended to result without clearing it. If duality
    /// affects armor, armor 3 becomes 6 before upgrades.
    /// </summary>
    public bool TryGetStatusEffects(List<StatusEffectStackData> result, bool applyDuality)
    {
        CharacterData characterData = GetSpawnCharacterData();
        if (IsEquipmentCard() || ((IsSpawnerCard() && characterData != null)))
        {
            var statusEffects = new List<StatusEffectStackData>();
            if (!IsPurified && characterData != null)
                characterData.GetStartingStatusEffectsCopy(statusEffects);

            var statusEffectManager = AllGameManagers.Instance?.GetStatusEffectManager();
            foreach (var statusEffect in statusEffects)
            {
                if (applyDuality && StatusEffectDualityState.IsStatusEffectedByDuality(statusEffect.statusId, statusEffectManager))
                {
                    statusEffect.count *= 2;
                }
            }

            var mergedStatusEffects = StatusEffectHelper.MergeStatusEffectDatas(applyDuality,
                statusEffects,
                GetCardStateModifiers().GetCardUpgrades());

            result.AddRange(StatusEffectHelper.MergeStatusEffectDatas(applyDuality, mergedStatusEffects, GetTemporaryCardStateModifiers().GetCardUpgrades()));

            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Returns the count of the first entry with this id, or 0 if there is none or the card has no
    /// status list.
    /// </summary>
    private int GetStatusEffectCount(string statusId) {
        using var _ = GenericPools.GetList(out List<StatusEffectStackData> statusEffectStackDatas);
        if (TryGetStatusEffects(statusEffectStackDatas)) {
            foreach (var statusEffectStackData in statusEffectStackDatas) {
                if (statusEffectStackData.statusId == statusId) {
                    return statusEffectStackData.count;
                }
            }
        }

        return 0;
    }

    public void SetRemoveFromStandByPileOverride(CardPile setOverride)
    {
        useRemoveFromStandByPileOverride = true;
        removeFromStandByPileOverride = setOverride;
    }

    public bool GetRemoveFromStandByPileOverride(out CardPile getOverride)
    {
        getOverride = removeFromStandByPileOverride;
        return useRemoveFromStandByPileOverride;
    }

    public void ClearRemoveFromStandByPileOverride()
    {
        removeFromStandByPileOverride = CardPile.None;
        useRemoveFromStandByPileOverride = false;
    }

    /// <summary>
    /// Per upgrade, adds its description line when it is shown on cards, is translated, and the
    /// upgrade has non-stat content; the full data is looked up through the save manager. Then come
    /// its character trigger, card trigger and room modifier lines.
    /// </summary>
    private void SetupBodyUpgradeText(StringBuilder stringBuilder, CardStateModifiers modifiers, bool areTempModifiers, bool highlightEntireUpgrade)
    {
        if (modifiers == null)
            return;
        
        var saveManager = AllGameManagers.Instance?.GetSaveManager();
        
        foreach (CardUpgradeState cardUpgradeState in modifiers.GetCardUpgrades())
        {
            if (cardUpgradeState.GetShowUpgradeDescriptionOnCards())
            {
                if (cardUpgradeState.GetUpgradeDescriptionKey().HasTranslation() && (cardUpgradeState.GetStatusEffectUpgrades().Count > 0 
                    || cardUpgradeState.GetTraitDataUpgrades().Count > 0 || cardUpgradeState.GetCardTriggerUpgrades().Count > 0 
                    || cardUpgradeState.GetTriggerUpgrades().Count > 0 || cardUpgradeState.GetRoomModifierUpgrades().Count > 0
                    || cardUpgradeState.GetUnitAbilityUpgrade() != null || cardUpgradeState.GetAdditionalEquipmentLimit() > 0)
                    && saveManager != null)
                {
                    var fullUpgradeData = saveManager.GetAllGameData().FindCardUpgradeData(cardUpgradeState.GetCardUpgradeDataId());
                    if (fullUpgradeData != null)
                    {
                        string upgradeDescription = cardUpgradeState.GetUpgradeDescriptionKey().Localize(new CardEffectLocalizationContext(fullUpgradeData, null, this, null));
                        AppendTextAsUpgrade(stringBuilder, upgradeDescription, areTempModifiers, cardUpgradeState.GetUseUpgradeHighlightTextTags());
                        
                        stringBuilder.Append(System.Environment.NewLine);
                    }
                }
            }

            bool useUpgradeHighlightTextTags = cardUpgradeState.GetUseUpgradeHighlightTextTags();
            var triggerUpgrades = cardUpgradeState.GetTriggerUpgrades();
            var removedTriggers = cardUpgradeState.GetUpgradesToRemove().SelectMany(u => u.GetCharacterTriggerUpgrades());

            SetupCharacterTriggerBodyUpgradeText(stringBuilder, triggerUpgrades, areTempModifiers, useUpgradeHighlightTextTags, highlightEntireUpgrade, removedTriggers);

            var cardTriggerUpgrades = cardUpgradeState.GetCardTriggerUpgrades();
            SetupCardTriggerBodyUpgradeText(stringBuilder, cardTriggerUpgrades, areTempModifiers, useUpgradeHighlightTextTags, highlightEntireUpgrade);

            var roomModifiers = cardUpgradeState.GetRoomModifierUpgrades();
            SetupRoomModifierBodyUpgradeText(stringBuilder, roomModifiers, areTempModifiers, useUpgradeHighlightTextTags);
        }
    }

    /// <summary>
    /// When a superseded trigger of the same type has text that prefixes the new text, only the
    /// tail is highlighted in whole-upgrade mode. Old "Deal 2 damage" and new "Deal 2 damage and
    /// heal 1" give index 13, so " and heal 1" is highlighted.
    /// </summary>
    private void SetupCharacterTriggerBodyUpgradeText(StringBuilder stringBuilder, List<CharacterTriggerData> triggerUpgrades,
        bool areTempModifiers, bool useUpgradeHighlightTextTags, bool highlightEntireUpgrade,
        IEnumerable<CharacterTriggerData> removedTriggers)
    {
        var relicManager = AllGameManagers.Instance?.GetRelicManager();
                
        foreach (var triggerUpgrade in triggerUpgrades)
        {
            if (triggerUpgrade.GetDescriptionKey().HasTranslation())
            {
                string triggerKeywordText = CharacterTriggerData.GetKeywordText(triggerUpgrade.GetTrigger(), true);
                var newContent = triggerUpgrade.GetDescriptionKey()
                    .Localize(new CardEffectLocalizationContext(triggerUpgrade, null, this, null));
                var firstNewCharIndex = 0;
                foreach (var removedTrigger in removedTriggers)
                {
                    if (removedTrigger.GetTrigger() != triggerUpgrade.GetTrigger())
                        continue;
                    var oldContent = removedTrigger.GetDescriptionKey()
                        .Localize(new CardEffectLocalizationContext(removedTrigger, null, this, null));
                    if (newContent.StartsWith(oldContent))
                    {
                        firstNewCharIndex = oldContent.Length;    
                    }
                }
                AppendTriggerTextAsUpgrade(stringBuilder, triggerKeywordText,
                    newContent,
                    areTempModifiers, useUpgradeHighlightTextTags, highlightEntireUpgrade, firstNewCharIndex);

                stringBuilder.Append(System.Environment.NewLine);
            }
        }
    }
    
    private void SetupCardTriggerBodyUpgradeText(StringBuilder stringBuilder, List<CardTriggerEffectData> triggerUpgrades,
        bool areTempModifiers, bool useUpgradeHighlightTextTags, bool highlightEntireUpgrade)
    {
        var relicManager = AllGameManagers.Instance?.GetRelicManager();
                
        foreach (var triggerUpgrade in triggerUpgrades)
        {
            // A suppressed keyword tooltip leaves the keyword empty, so the line shows only the
            // description; a suppressed keyword card text drops the line.
            string triggerKeywordText = string.Empty;
            if (!triggerUpgrade.GetTriggerKeywordTooltipSuppressed())
            {
                triggerUpgrade.GetTrigger().GetLocalizedName(out triggerKeywordText);
            }

            var triggerDescriptionKey = triggerUpgrade.GetDescriptionKey();
            string triggerDescription =
                (triggerDescriptionKey.HasTranslation()) ? triggerDescriptionKey.Localize(new CardEffectLocalizationContext(triggerUpgrade, null, this, null)) : "NO DESCRIPTION PROVIDED";

            if (GetCardType() == CardType.Spell && triggerUpgrade.GetTrigger() == CardTriggerType.OnCast)
                continue; //skip this trigger since that has an associated keyword that was already handled

            if (!triggerUpgrade.GetTriggerKeywordCardTextSuppressed())
            {
                AppendTriggerTextAsUpgrade(stringBuilder, triggerKeywordText, triggerDescription,
                    areTempModifiers, useUpgradeHighlightTextTags, highlightEntireUpgrade, 0);

                stringBuilder.Append(System.Environment.NewLine);
            }
        }
    }
    
    /// <summary>
    /// Delegates the ability text to CardUpgradeData and appends it on its own line;
    /// highlightEntireUpgrade does not change the result.
    /// </summary>
    private void SetupUnitOrRoomAbilityUpgradeText(StringBuilder stringBuilder, CardData unitAbility, bool areTempModifiers, bool useUpgradeHighlightTextTags, bool highlightEntireUpgrade)
    {
        string formattedCardText = CardUpgradeData.GenerateUnitOrRoomAbilityCardText(unitAbility);
        AppendTextAsUpgrade(stringBuilder, formattedCardText, areTempModifiers, useUpgradeHighlightTextTags);
        stringBuilder.Append(System.Environment.NewLine);
    }

    /// <summary>
    /// Covers only spell OnCast triggers with translated descriptions. Upgrade trigger states are
    /// highlighted only when forced, for example by MergeUpgradeTriggers. Trigger data from
    /// temporary upgrades is always formatted as temporarily upgraded.
    /// </summary>
    private void SetupOnCastTriggerUpgradeText(StringBuilder stringBuilder, bool useUpgradeHighlightTextTags)
    {
        var relicManager = AllGameManagers.Instance?.GetRelicManager();

        foreach (CardTriggerEffectState effectTriggerState in upgradeTriggers)
        {
            var triggerDescriptionKey = effectTriggerState.GetDescriptionKey();
            string triggerDescription = (triggerDescriptionKey.HasTranslation()) ? triggerDescriptionKey.Localize(new CardEffectLocalizationContext(effectTriggerState, null, this, null)) : "NO DESCRIPTION PROVIDED";
    
            if (GetCardType() == CardType.Spell && 
                effectTriggerState.GetTrigger() == CardTriggerType.OnCast &&
                triggerDescriptionKey.HasTranslation())
            {
                if (!effectTriggerState.GetTriggerKeywordCardTextSuppressed())
                {
                    AppendTextAsUpgrade(stringBuilder, triggerDescription, effectTriggerState.GetForceUpgradeHighlightOnCardText(), useUpgradeHighlightTextTags || effectTriggerState.GetForceUpgradeHighlightOnCardText());
                    stringBuilder.Append(System.Environment.NewLine);
                }
            }
        }

        foreach (var upgradeState in temporaryCardModifiers.GetCardUpgrades())
        {
            foreach (var effectTriggerData in upgradeState.GetCardTriggerUpgrades())
            {
                var triggerDescriptionKey = effectTriggerData.GetDescriptionKey();
                string triggerDescription =
                    (triggerDescriptionKey.HasTranslation())
                        ? triggerDescriptionKey.Localize(new CardEffectLocalizationContext(effectTriggerData, null, this, null))
                        : "NO DESCRIPTION PROVIDED";

                if (GetCardType() == CardType.Spell &&
                    effectTriggerData.GetTrigger() == CardTriggerType.OnCast &&
                    triggerDescriptionKey.HasTranslation())
                {
                    if (!effectTriggerData.GetTriggerKeywordCardTextSuppressed())
                    {
                        AppendTextAsUpgrade(stringBuilder, triggerDescription, true, true);
                        stringBuilder.Append(System.Environment.NewLine);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Commas are added only when more than one modifier has visible text. The comma follows the
    /// newline of the current modifier's line, except after the last modifier.
    /// </summary>
    private void SetupRoomModifierBodyUpgradeText(StringBuilder stringBuilder, List<RoomModifierData> roomModifiers, bool areTempModifiers, bool useUpgradeHighlightTextTags)
    {
        var shouldAddCommasBetweenModifiers = roomModifiers.FindAll((modifier) => modifier.HasVisibleCardText()).Count > 1;
        for (int i = 0; i < roomModifiers.Count; i++)
        {
            var modifier = roomModifiers[i];
            if (modifier.HasVisibleCardText())
            {
                if (modifier.GetUseTitleForCardDescription())
                {
                    string strTitle = modifier.GetRoomStateModifierClassName().Localize();
                    AppendTextAsUpgrade(stringBuilder, strTitle, areTempModifiers, useUpgradeHighlightTextTags);
                    stringBuilder.Append(System.Environment.NewLine);
                }
                else if (modifier.GetDescriptionKey().HasTranslation())
                {
                    string roomModifierDescription = modifier.GetDescriptionKey().Localize(new CardEffectLocalizationContext(modifier, null, this, null));
                    AppendTextAsUpgrade(stringBuilder, roomModifierDescription, areTempModifiers, useUpgradeHighlightTextTags);
                    stringBuilder.Append(System.Environment.NewLine);
                }

                if (shouldAddCommasBetweenModifiers && i < roomModifiers.Count - 1)
                {
                    stringBuilder.Append(", ");
                }
            }
        }
    }

    private void TestValidity()
    {
        // Logs an error without throwing, so an Invalid card still finishes Setup.
        if (cardType == CardType.Invalid)
        {
            Error(LogGroups.Gameplay, "Invalid card data, card must have a valid type when set up.");
        }
    }

    private static bool IsCharacterSpawnEffect(ICardEffect cardEffect)
    {
        if (cardEffect is ICardEffectMonsterSpawner)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when any upgrade in the set adds a trait whose resolved type equals traitType.
    /// </summary>
    private static bool IsUpgradeTrait(Type traitType, CardStateModifiers checkModifiers)
    {
        foreach (var upgradeState in checkModifiers.GetCardUpgrades())
        {
            foreach (var traitData in upgradeState.GetTraitDataUpgrades())
            {
                if (TypeNameCache.GetType(traitData.GetTraitStateName()) == traitType)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True when any upgrade in the set lists traitType for removal.
    /// </summary>
    private static bool IsUpgradeRemovedTrait(Type traitType, CardStateModifiers checkModifiers)
    {
        foreach (var upgradeState in checkModifiers.GetCardUpgrades())
        {
            foreach (var removedTraitName in upgradeState.GetRemoveTraitUpgrades())
            {
                if (TypeNameCache.GetType(removedTraitName) == traitType)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Adds to the set without clearing it, covering both permanent and temporary upgrades.
    /// </summary>
    public void GetAllUpgradeRemovedTraits(HashSet<Type> removedTraitTypes)
    {
        foreach (var upgradeState in cardModifiers.GetCardUpgrades())
        {
            foreach (string removedTraitName in upgradeState.GetRemoveTraitUpgrades())
            {
                removedTraitTypes.Add(TypeNameCache.GetType(removedTraitName));
            }
        }

        foreach (var upgradeState in temporaryCardModifiers.GetCardUpgrades())
        {
            foreach (string removedTraitName in upgradeState.GetRemoveTraitUpgrades())
            {
                removedTraitTypes.Add(TypeNameCache.GetType(removedTraitName));
            }
        }
    }

    public void CacheRoomStateCharactersAtTimeOfCardPlay(RoomState roomState)
    {
        // Clears the previous snapshot so only characters from this play are remembered.
        charactersInRoomAtTimeOfCardPlay.Clear();
        roomState.AddCharactersToList(charactersInRoomAtTimeOfCardPlay, Team.Type.Heroes | Team.Type.Monsters);
    }

    public bool CharacterInRoomAtTimeOfCardPlay(CharacterState character)
    {
        // Null, destroyed or dead characters never count, even if they were in the snapshot.
        if (character == null)
            return false;

        if (character.IsDestroyed || character.IsDead)
            return false;

        return charactersInRoomAtTimeOfCardPlay.Contains(character);
    }

    private void RefreshCombinedCardTraits(bool forceRefresh = false)
    {
        // Skips the rebuild unless forced, marked dirty, or a modifier set's counter has moved
        // since the last rebuild.
        if (!forceRefresh && !refreshCombinedTraitsDirty
            && refreshCombinedTraitsCardModifiersDirtyCount == cardModifiers.CombinedTraitsDirtyCount
            && refreshCombinedTraitsTempCardModifiersDirtyCount == temporaryCardModifiers.CombinedTraitsDirtyCount)
        {
            return;
        }

        // Each permanent replacement swaps the first base trait whose full type name matches the
        // source for a copy renamed to the target, inserted at the same index.
        var cardTraitReplacements = cardModifiers.GetTraitReplacements();
        foreach (var traitRepEntry in cardTraitReplacements)
        {
            string source = traitRepEntry.oldTrait;
            string target = traitRepEntry.newTrait;
            var match = traits.Find((t) =>
            {
                return t.GetType().ToString() == source;
            });
            if (match != null)
            {
                var newTraitVersion = match.GetCardTraitData().Copy();
                int index = traits.IndexOf(match);
                traits.Remove(match);
                newTraitVersion.traitStateName = target;
                // AddTrait also marks the traits dirty, but the flag is cleared once this method
                // finishes.
                AddTrait(newTraitVersion, index);
            }
        }

        var temporaryTraits = temporaryCardModifiers.GetTemporaryTraits();
        // Rebuilt as base traits followed by temporary traits; in-place edits since the last
        // rebuild are replaced.
        combinedTraits = new List<CardTraitState>(traits.Count + temporaryTraits.Count);
        combinedTraits.AddRange(traits);
        combinedTraits.AddRange(temporaryTraits);

        using var __ = GenericPools.GetHashSet<Type>(out HashSet<Type> allAddedTraitTypes);
        foreach (var cardTraitState in combinedTraits)
        {
            allAddedTraitTypes.Add(cardTraitState.GetType());
        }
        using var ___ = GenericPools.GetHashSet<Type>(out HashSet<Type> removedTraits);
        GetAllUpgradeRemovedTraits(removedTraits);

        // Traits from temporary upgrades are added when their type is neither present nor removed.
        // A matching replacement is used in their place and marked as a temporary replacement.
        foreach (var cardUpgradeState in temporaryCardModifiers.GetCardUpgrades())
        {
            foreach (var traitData in cardUpgradeState.GetTraitDataUpgrades())
            {
                Type traitStateType = TypeNameCache.GetType(traitData.GetTraitStateName());
                if (allAddedTraitTypes.Contains(traitStateType) || removedTraits.Contains(traitStateType))
                    continue;

                bool isReplacement = false;
                foreach (CardStateModifiers.CardTraitReplacements traitReplacement in cardTraitReplacements)
                {
                    string originalTrait = traitReplacement.oldTrait;
                    string newTrait = traitReplacement.newTrait;
                    if (traitData.traitStateName != originalTrait)
                        continue;

                    isReplacement = true;
                    var replacementTraitData = traitData.Copy();
                    replacementTraitData.traitStateName = newTrait;
                    if (allAddedTraitTypes.Contains(TypeNameCache.GetType(newTrait)))
                        break;
                        
                    CardTraitState replacementTraitState = GetNewCardTraitState(replacementTraitData, true);
                    combinedTraits.Add(replacementTraitState);
                    allAddedTraitTypes.Add(replacementTraitState.GetType());
                    break;
                }
                if (isReplacement)
                    continue;
                CardTraitState cardTraitState = GetNewCardTraitState(traitData);
                combinedTraits.Add(cardTraitState);
                allAddedTraitTypes.Add(cardTraitState.GetType());
            }
        }

        // When Exhaust and SelfPurge are both present, every Exhaust entry becomes a dummy,
        // leaving the SelfPurge trait in effect.
        if (allAddedTraitTypes.Contains(typeof(CardTraitExhaustState)) && allAddedTraitTypes.Contains(typeof(CardTraitSelfPurge)))
        {
            for (int i = 0; i < combinedTraits.Count; i++)
            {
                if (combinedTraits[i].GetType() == typeof(CardTraitExhaustState))
                {
                    combinedTraits.Insert(i, new CardTraitDummy());
                    combinedTraits.RemoveAt(i + 1);
                }
            }
            allAddedTraitTypes.RemoveWhere((Type type) => { return type == typeof(CardTraitExhaustState); });
        }
        // Otherwise only the last Exhaust entry stays, and earlier ones become dummies; with
        // Exhaust at positions 0 and 3, position 0 becomes a dummy.
        if (allAddedTraitTypes.Contains(typeof(CardTraitExhaustState)))
        {
            bool alreadyFound = false;
            for (int i = combinedTraits.Count - 1; i >= 0; i--)
            {
                if (combinedTraits[i].GetType() == typeof(CardTraitExhaustState))
                {
                    if (!alreadyFound)
                    {
                        alreadyFound = true;
                    }
                    else
                    {
                        combinedTraits.Insert(i, new CardTraitDummy());
                        combinedTraits.RemoveAt(i + 1);
                    }
                }
            }
        }

        // Records the counters so the next query can skip the rebuild until something changes.
        refreshCombinedTraitsDirty = false;
        refreshCombinedTraitsCardModifiersDirtyCount = cardModifiers.CombinedTraitsDirtyCount;
        refreshCombinedTraitsTempCardModifiersDirtyCount = temporaryCardModifiers.CombinedTraitsDirtyCount;
    }

    private void AppendTextAsUpgrade(StringBuilder stringBuilder, string text, bool isTempModifier, bool useUpgradeHighlightTextTags)
    {
        // Formatting is left to CardTextHelper, which receives the temporary flag and the
        // highlight flag.
        stringBuilder.Append(CardTextHelper.FormatTextAsUpgrade(text, isTempModifier, useUpgradeHighlightTextTags));
    }

    // Control format in card_text.loc.csv
    private void AppendTriggerTextAsUpgrade(StringBuilder stringBuilder, string trigger, string description, bool isTempModifier, bool useUpgradeHighlightTextTags, bool highlightEntireUpgrade, int newContentIndex = 0)
    {
        // Without tags: "trigger: description", or just the description when the trigger is empty.
        // With tags, whole-upgrade mode and a prefix index, only the text after the index is
        // wrapped; index 13 on "Deal 2 damage and heal 1" wraps " and heal 1". Otherwise the
        // localized highlighted formats take the tag, trigger and description.
        if (useUpgradeHighlightTextTags)
        {
            string tag = isTempModifier ? "tempUpgradeHighlight" : "upgradeHighlight";
            // Leave the trigger word unhighlighted
            if (highlightEntireUpgrade && newContentIndex > 0)
            {
                string oldContent = description.Substring(0, newContentIndex);
                string newContent = description.Substring(newContentIndex);
                string fancyString = $"{oldContent}<{tag}>{newContent}</{tag}>";
                if (!string.IsNullOrEmpty(trigger))
                {
                    stringBuilder.AppendFormat("TextFormat_Colon".Localize(), trigger, fancyString);
                }
                else
                {
                    stringBuilder.Append(fancyString);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(trigger))
                {
                    string formatKey = highlightEntireUpgrade ? "TextFormat_Colon_Highlighted_Entire" : "TextFormat_Colon_Highlighted";
                    stringBuilder.AppendFormat(formatKey.Localize(), tag, trigger, description);
                }
                else
                {
                    stringBuilder.AppendFormat("TextFormat_Highlighted".Localize(), tag, description);
                }
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(trigger))
            {
                stringBuilder.AppendFormat("TextFormat_Colon".Localize(), trigger, description);
            }
            else
            {
                stringBuilder.Append(description);
            }
        }
    }

    private static void AppendTextAsUpgrade(ref string text, bool isTempModifier, bool useUpgradeHighlightTextTags)
    {
        // Wraps in place only when highlight tags are requested; otherwise the text is unchanged.
        if (useUpgradeHighlightTextTags)
        {
            string tag = isTempModifier ? "tempUpgradeHighlight" : "upgradeHighlight";
            text = $"<{tag}>{text}</{tag}>";
        }
    }

    public TranslationToken ParseLocalizationParameter(string param)
    {
        return ParseCardTextReplacementParam(this, param);
    }
    
    public RoomModifierData GetRoomModifierData(int index)
    {
        return null;
    }

    public string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager,
        CharacterState characterContext, CardState cardContext)
    {
        return GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext);
    }

    public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
    {
        return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out bool tempUpgraded);
    }

    /// <summary>
    /// Parses a card text replacement parameter, ensuring it is a valid token.
    /// </summary>
    public static TranslationToken ParseCardTextReplacementParam(ILocalizationEffectPower cardData, string param)
    {
        // String parameters are tried first; integer parsing runs only when the string parse
        // yields nothing.
        TranslationToken result = CardTextReplacements.ParseCardTextReplacementStringParam(param);
        if (result == null)
        {
            result = CardTextReplacements.ParseCardTextReplacementIntegerParam(cardData, param);
        }
        return result;
    }

    /// <summary>
    /// Gets the localized form of a card text replacement parameter.
    /// </summary>
    public static string GetCardTextReplacementValue(ILocalizationEffectPower cardData, RelicManager relicManager,
        SaveManager saveManager, CharacterState characterContext, TranslationToken token, CardState cardContext, bool suppressHighlight = false)
    {
        // Fallback order: string value, then integer value, then name value. The name path returns
        // directly, without highlighting or no-break wrapping.
        string output = CardTextReplacements.GetCardTextReplacementStringValue(cardData, relicManager, token, out bool tempUpgraded, cardContext);
        bool isNegative = false;

        if (output.IsNullOrEmpty())
        {
            int? integerValue = CardTextReplacements.GetCardTextReplacementIntegerValue(cardData, relicManager, saveManager, characterContext, token, cardContext, out tempUpgraded);
            if (integerValue == null)
            {
                return CardTextReplacements.GetCardTextReplacementNameValue(cardData, relicManager, saveManager, characterContext, token, cardContext);
            }
            output = integerValue.ToString();
            isNegative = integerValue < 0;
        }

        // A temporarily upgraded value gets the modified-power format and temporary highlight
        // tags, unless suppressHighlight is set.
        if (tempUpgraded)
        {
            if (suppressHighlight)
            {
                output = output ?? "";
            }
            else
            {
                output = string.Format("TextFormat_ModifiedPower".Localize(), output);
                AppendTextAsUpgrade(ref output, true, true);
            }
        }

        // Negative or upgraded values are wrapped in no-break tags so they are not split across
        // lines: -2 becomes "<nobr>-2</nobr>".
        string outputPrefix = isNegative || tempUpgraded ? "<nobr>" : string.Empty;
        string outputPostfix = isNegative || tempUpgraded ? "</nobr>" : string.Empty;
        output = $"{outputPrefix}{output}{outputPostfix}";

        return output;
    }

    /// <summary>
    /// Takes the first attach-equipment effect with upgrade data, searching the card's effects
    /// before the merge-card effects.
    /// </summary>
    public bool TryGetPrimaryUpgradeForEquipment(out CardUpgradeData value)
    {
        bool found = false;
        value = null;
        foreach (var effect in GetEffects())
        {
            if (TryGetAttachEquipmentCardUpgradeData(effect, out value))
            {
                found = true;
                break;
            }
        }

        if (!found)
        {
            var saveManager = AllGameManagers.Instance?.GetSaveManager();
            
            foreach (var effect in cardModifiers.GetMergeCardEffects(saveManager))
            {
                if (TryGetAttachEquipmentCardUpgradeData(effect, out value))
                {
                    found = true;
                    break;
                }
            }
        }

        return found;
    }

    private bool TryGetAttachEquipmentCardUpgradeData(CardEffectData effect, out CardUpgradeData value)
    {
        bool found = false;
        value = null;
        if (effect.GetEffectStateName() == nameof(CardEffectAttachEquipment))
        {
            var upgradeData = effect.GetParamCardUpgradeData();
            if (upgradeData != null)
            {
                value = upgradeData;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// During the merging process all of the unique triggers get added to the player deck individually. As a result the trigger text appears multiple
    /// times in the body text, but the actual effect does not stack appropriately. To remedy this, this method stacks all copies of a given trigger into
    /// a single mono-trigger and updates the body text to only include that single trigger instance.
    /// </summary>
    public void MergeUpgradeTriggers(SaveManager saveManager, CardUpgradeState upgradeToHighlight = null)
    {
        // Counts upgrade triggers per data object, then builds one state per data with every
        // effect's int param and status counts multiplied by that count. Three states from data D
        // and one from E become one D state with values tripled and one E state unchanged. The
        // merged states replace upgradeTriggers.
        using var _ = GenericPools.GetDictionary<CardTriggerEffectData, int>(out var uniqueTriggerTypeCounts);
        foreach (var triggerEffectState in upgradeTriggers)
        {
            var triggerEffectData = triggerEffectState.GetCardTriggerEffectData();
            if (!uniqueTriggerTypeCounts.ContainsKey(triggerEffectData))
                uniqueTriggerTypeCounts.Add(triggerEffectData, 0);
            uniqueTriggerTypeCounts[triggerEffectData]++;
        }

        var mergedUpgradeTriggers = new List<CardTriggerEffectState>();
        foreach (var kvp in uniqueTriggerTypeCounts)
        {
            var triggerEffectData = kvp.Key;
            var triggerInstanceCount = kvp.Value;

            CardTriggerEffectState mergedTriggerState = new CardTriggerEffectState();
            mergedTriggerState.Setup(triggerEffectData, this, saveManager);

            for (int i = 0; i < mergedTriggerState.GetCardEffectParams().Count; i++)
            {
                CardEffectData sourceEffectState = triggerEffectData.GetCardEffects()[i];
                CardEffectState mergedEffectState = mergedTriggerState.GetCardEffectParams()[i];

                mergedEffectState.SetParamInt(sourceEffectState.GetParamInt() * triggerInstanceCount);
                if (mergedEffectState.GetParamStatusEffectStackData() != null)
                {
                    var mergedParamStatusEffects = new StatusEffectStackData[sourceEffectState.GetParamStatusEffectStackData().Length];
                    for (int j = 0; j < mergedEffectState.GetParamStatusEffectStackData().Length; j++)
                    {
                        var sourceStatusEffect = sourceEffectState.GetParamStatusEffectStackData()[j];
                        var mergedStatusEffect = new StatusEffectStackData
                        {
                            statusId = sourceStatusEffect.statusId,
                            count = sourceStatusEffect.count * triggerInstanceCount,
                        };
                        mergedParamStatusEffects[j] = mergedStatusEffect;
                    }
                    mergedEffectState.SetParamStatusEffects(mergedParamStatusEffects);
                }
            }

            // The merged trigger is highlighted when the given upgrade contributed this trigger
            // data.
            if (upgradeToHighlight != null && upgradeToHighlight.GetCardTriggerUpgrades().Contains(triggerEffectData))
            {
                mergedTriggerState.SetForceUpgradeHighlightOnCardText(true);
            }

            mergedUpgradeTriggers.Add(mergedTriggerState);
        }

        upgradeTriggers.Clear();
        upgradeTriggers.AddRange(mergedUpgradeTriggers);
    }
    
    /// <summary>
    /// Only a grafted state stored on the permanent modifiers can be severed; grafts built from
    /// character data always report not severed.
    /// </summary>
    public bool IsGraftSevered() {
        CardState equipmentToCheck = null;
        
        var graftedEquipmentState = GetCardStateModifiers().GraftedEquipmentCardState;
        if (graftedEquipmentState != null)
        {
            equipmentToCheck = graftedEquipmentState;
        }

        return equipmentToCheck != null
               && equipmentToCheck.TryGetTraitState<CardTraitGraftedEquipment>(out var graftEquipmentTrait)
               && graftEquipmentTrait.Severed;
    }

    /// <summary>
    /// Any trait that is not copyable blocks copying; a card with no traits can be copied.
    /// </summary>
    public bool CanBeCopied()
    {
        foreach (var cardTraitState in GetTraitStates())
        {
            if (!cardTraitState.GetIsCopyable())
                return false;
        }

        return true;
    }

    /// <summary>
    /// Any trait that is not discardable blocks discarding; a card with no traits can be discarded.
    /// </summary>
    public bool CanBeDiscarded()
    {
        foreach (var cardTraitState in GetTraitStates())
        {
            if (!cardTraitState.GetIsDiscardable())
                return false;
        }

        return true;
    }

    public bool ShouldSuppressCameraShake()
    {
        foreach (var trait in GetTraitStates())
        {
            if (trait.ShouldSuppressCameraShake())
                return true;
        }

        return false;
    }

    /// <summary>
    /// Every effect must allow play with a full hand; a card with no effects is allowed.
    /// </summary>
    public bool CanBePlayedWhenHandFull()
    {
        foreach (var effect in effects)
        {
            if (effect.GetCardEffect().CanPlayWhenHandFull == false)
                return false;
        }

        return true;
    }

    public bool GetIsDamageCard() //checks for any effects/upgrades/triggers that deal damage
    {
        // Checks the card's effects, then the damage effects in OnCast triggers of permanent
        // upgrades, matched by effect state name.
        foreach (var cardEffectState in effects)
        {
            if (cardEffectState.GetCardEffect() is CardEffectDamage)
                return true;
        }

        if (GetCardStateModifiers() != null)
        {
            foreach (var upgradeState in GetCardStateModifiers().GetCardUpgrades())
            {
                foreach (var trigger in upgradeState.GetCardTriggerUpgrades())
                {
                    if (trigger.GetTrigger() == CardTriggerType.OnCast)
                    {
                        foreach (var effectData in trigger.GetCardEffects())
                        {
                            if (effectData.GetEffectStateName() == nameof(CardEffectDamage))
                                return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True when any effect deals damage with the Pyre target mode.
    /// </summary>
    private bool CardDamagesPyre()
    {
        foreach (var cardEffectState in GetEffectStates())
        {
            if (cardEffectState.GetTargetMode() == TargetMode.Pyre && cardEffectState.GetCardEffect() is CardEffectDamage)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only spells qualify, and spells that damage the Pyre are excluded.
    /// </summary>
    public bool CanScaleWithMagicPower()
    {
        if (GetCardType() != CardType.Spell)
            return false;


        if (CardDamagesPyre())
            return false;

        return true;
    }

    public void SetEquippedCharacter(CharacterState characterState)
    {
        equippedCharacter = characterState;
    }

    public void RemoveEquippedCharacterState()
    {
        equippedCharacter = null;
    }
}
