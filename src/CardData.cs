/*
 * Holds the authored definition of a card: cost, type, cooldowns, targeting flags, art and VFX
 * references, traits, effects and triggers, plus the rules for logbook and mastery inclusion. Most
 * methods are plain accessors, but several derive values from the effect list. For Monster cards,
 * the first spawn-monster effect supplies the spawned character, whose name key, size and starting
 * status effects stand in for the card's own. Referenced cards and characters are gathered through
 * effects, traits, triggers and the spawned character, and AddCardsReferencedByCards expands a set
 * of cards to everything reachable from it. Art comes from an addressable prefab whose sprite is
 * cached until ClearSpriteCache is called.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using UnityEngine.UI;

public sealed class CardData : GameData, IAssetKey, ISpriteQueryable, IAddressableAssetOwner, IHasRarity, IUnlockableData, ILocalizationEffectPower, ICardDataAccessible, ICheatSearchable
{
	public enum CostType
	{
		Default,
		ConsumeRemainingEnergy,
		NonPlayable
	}

	[SerializeField]
	[LocalizedTextKey(false, false)]
	private string nameKey = string.Empty;
	
	[SerializeField]
	[LocalizedTextKey(false, true)]
	[FormerlySerializedAs("scalingTraitsAndEffectsOverrideKey")]
	private string overrideDescriptionKey = string.Empty;

	/// <summary>
	/// Authored base cost, limited to 0 through 99 in the inspector; GetCost and
	/// GetCostWithoutTraits both return it unchanged.
	/// </summary>
	[SerializeField]
	[Range(0, 99)]
	private int cost;
	
	[SerializeField]
	private CostType costType = CostType.Default;
	
	[SerializeField]
	private CardType cardType;
	
	[SerializeField]
	[Tooltip("The amount of cooldown the ability has when it's first given to the character")]
	private int cooldownAtSpawn;
	
	[SerializeField]
	[Tooltip("The amount of cooldown applied after the ability is activated. This value can be modfied during gameplay.")]
	private int cooldownAfterActivated;
	
	[SerializeField]
	private bool isUnitAbility;
	
	[SerializeField]
	private bool isRoomAbility;
	
	[SerializeField]
	[Tooltip("Whether this card should consider the currently selected Room when Cast.\n\nImportant if the card should be affected by things like cost changes that come from Room Modifiers")]
	private bool targetsRoom = true;
	
	[SerializeField]
	private bool targetless;
	
	[SerializeField]
	private RoomTargetPos roomKeyboardDefaultTargetPos;
	
	[SerializeField]
	private AssetReferenceGameObject cardArtPrefabVariantRef;
	
	[SerializeField]
	private CollectableRarity rarity;
	[SerializeField]
	private DLC requiredDLC;

	[SerializeField]
	private List<CardTraitData> traits = new List<CardTraitData>();

	[SerializeField]
	private List<CardEffectData> effects = new List<CardEffectData>();

	[SerializeField]
	private List<CharacterTriggerData> effectTriggers = new List<CharacterTriggerData>();

	[SerializeField]
	private List<CardTriggerEffectData> triggers = new List<CardTriggerEffectData>();

	[SerializeField]
	private ClassData linkedClass;

	[SerializeField]
	[Tooltip("They must have reached at least this level to find this card. 0 or 1 will always be unlocked, 2 will unlock at level 2, etc.")]
	private int unlockLevel;

	[SerializeField]
	[Tooltip("Mastery will be referenced from the linked card instead of this card.")]
	private CardData linkedMasteryCard;

	[SerializeField]
	[Tooltip("Won't be counted towards the total mastery percent because it's only ever added as a battle card.")]
	private bool ignoreWhenCountingMastery;

	[SerializeField]
	[Tooltip("Won't be shown in the logbook.")]
	private bool hideInLogbook;

	[SerializeField]
	[Tooltip("Cards in this list will also be discovered when this card is discovered.")]
	private List<CardData> sharedDiscoveryCards = new List<CardData>();

	[SerializeField]
	[Tooltip("Cards in this list will also be counted for Mastery when this card is Mastered.")]
	private List<CardData> sharedMasteryCards = new List<CardData>();

	[SerializeField]
	[Tooltip("The default card prefab to use if one isn't found.  (Which should never happen in the shpped game)")]
	private FallbackData fallbackData;
	
	[SerializeField]
	[LocalizedTextKey(false, true)]
	[LimitLoreText]
	private List<string> cardLoreTooltipKeys = new List<string>();

	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character, true, false)]
	[Tooltip("VFX to play on the unit when this ability is not in cooldown")]
	private VfxAtLoc offCooldownVFX;
	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.All, true, true)]
	[Tooltip("Special edge VFX for this card")]
	private VfxAtLoc specialEdgeVFX;
	
	[SerializeField]
	private CardInitialKeyboardTarget initialKeyboardTarget = CardInitialKeyboardTarget.FrontFriendly;
	
	[SerializeField]
	private string artistAttribution = string.Empty;
	[SerializeField]
	private bool canAbilityTargetOtherFloors;
	
	/// <summary>
	/// Sprite taken from the card art prefab and filled lazily by GetSprite. Only ClearSpriteCache
	/// resets it, so a swapped art reference takes effect only after that call.
	/// </summary>
	private Sprite spriteCache;

	/// <summary>
	/// Created on first access and reused afterwards, so every caller gets the same owner object
	/// for this card.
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

	private VfxOwner vfxOwner;

	/// <summary>
	/// Exposes only this card's VFX references under the card's asset key, so VFX assets can be
	/// requested separately from the card art that GetAddressableAssets reports.
	/// </summary>
	public sealed class VfxOwner : IAddressableAssetOwner, IAssetKey
	{
		private CardData cardData;

		public VfxOwner(CardData setCardData)
		{
			cardData = setCardData;
		}

		public string GetAssetKey()
		{
			return cardData.GetAssetKey();
		}

		public void GetAddressableAssets(List<AssetReference> addressableAssets)
		{
			cardData.GetVfxAddressableAssets(addressableAssets);
		}
	}

	/// <summary>
	/// For a Monster card with a spawn-monster effect, the spawned character's name key wins;
	/// nameKey is used only when no spawned character is found.
	/// </summary>
	public string GetNameKey()
	{
		CharacterData spawnCharacterData = GetSpawnCharacterData();
		if (spawnCharacterData != null)
		{
			return spawnCharacterData.GetNameKey();
		}
		
		return nameKey;
	}

	public string GetName()
	{
		return GetNameKey().Localize();
	}

	public string Cheat_GetNameEnglish()
	{
		return GetNameKey().LocalizeEnglish();
	}

	public string GetAssetKey()
	{
		return name;
	}

	public int GetCost()
	{
		return cost;
	}

	public int GetCostWithoutTraits(bool ignoreTempUpgrade = false)
	{
		return GetCost();
	}

	public CostType GetCostType()
	{
		return costType;
	}

	public bool IsConsumeRemainingEnergyCostType()
	{
		return costType == CostType.ConsumeRemainingEnergy;
	}

	public string GetOverrideDescriptionKey()
	{
		return overrideDescriptionKey;
	}

	public bool IsUnitAbility()
	{
		return isUnitAbility;
	}

	public bool IsRoomAbility()
	{
		return isRoomAbility;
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

	public void ClearSpriteCache()
	{
		spriteCache = null;
	}

	/// <summary>
	/// Only a sprite from the real art variant is cached. When the variant is not loaded, the
	/// fallback prefab's sprite is returned without caching, so each later call checks the variant
	/// again.
	/// </summary>
	public Sprite GetSprite()
	{
		if (spriteCache == null)
		{
			if (GetCardArtPrefabVariant(out var cardArtPrefab))
			{
				spriteCache = GetSpriteFromCardPrefab(cardArtPrefab);
			}
			else
			{
				return GetSpriteFromCardPrefab(cardArtPrefab);
			}
		}

		return spriteCache;
	}
	
	/// <summary>
	/// Returns null if the prefab is null or destroyed, or if no Image exists on the prefab or its
	/// children; otherwise returns the sprite of the first Image found.
	/// </summary>
	public static Sprite GetSpriteFromCardPrefab(GameObject cardPrefab)
	{
		if (cardPrefab != null)
		{
			var cardArtGO = cardPrefab.OrNull();
			if (cardArtGO == null)
			{
				return null;
			}

			var artImage = cardArtGO.GetComponentInChildren<Image>().OrNull();
			return artImage?.sprite;
		}

		return null;
	}

	/// <summary>
	/// True only once the addressable art reference has a loaded asset; the fallback prefab is not
	/// considered.
	/// </summary>
	public bool HasCardArtPrefabVariant()
	{
		return cardArtPrefabVariantRef.Asset != null;
	}
	
	/// <summary>
	/// Returns true only when the variant asset is loaded as a GameObject. Otherwise the result is
	/// false and the out value is the fallback default prefab, or null when there is no fallback
	/// data. An error naming this card is logged if the fallback data or its default prefab is
	/// missing.
	/// </summary>
	public bool GetCardArtPrefabVariant(out GameObject cardPrefab)
	{
		cardPrefab = cardArtPrefabVariantRef.Asset as GameObject;
		if (cardPrefab == null)
		{
			if (fallbackData != null)
			{
				cardPrefab = fallbackData.GetDefaultCardPrefab();
			}

			if (fallbackData == null)
			{
				var msg = "FallbackData missing for: [" + name + "]";
				Log.Error(LogGroups.AssetLoading, msg);
			}
			else if (fallbackData.GetDefaultCardPrefab() == null)
			{
				var msg = "DefaultCardPrefab missing for: [" + name + "]";
				Log.Error(LogGroups.AssetLoading, msg);
			}

			return false;
		}

		return true;
	}

	/// <summary>
	/// Uses the left-side prefab of the special edge VFX; returns false when that prefab is null.
	/// </summary>
	public bool GetSpecialEdgeVfxPrefab(out GameObject specialEdgeVfxPrefab)
	{
		specialEdgeVfxPrefab = specialEdgeVFX.GetVfxPrefabLeft();
		return specialEdgeVfxPrefab != null;
	}

	public List<CardTraitData> GetTraits()
	{
		return traits;
	}

	public List<CardEffectData> GetEffects()
	{
		return effects;
	}

	/// <summary>
	/// Matches on the runtime type of each effect entry and stops at the first entry assignable to
	/// T; an empty effect list yields false.
	/// </summary>
	public bool HasCardEffect<T>() where T : ICardEffect
	{
		bool result = false;
		foreach (var effect in effects)
		{
			if (effect is T)
			{
				result = true;
				break;
			}
		}

		return result;
	}

	public CollectableRarity GetRarity()
	{
		return rarity;
	}

	public CollectableRarity GetRarityType()
	{
		return rarity;
	}

	public DLC GetRequiredDLC()
	{
		return requiredDLC;
	}

	public List<CharacterTriggerData> GetEffectTriggers()
	{
		return effectTriggers;
	}

	public List<CardTriggerEffectData> GetCardTriggers()
	{
		return triggers;
	}
	
	public CardType GetCardType()
	{
		return cardType;
	}

	public int GetCooldownAtSpawn()
	{
		return cooldownAtSpawn;
	}

	public int GetCooldownAfterActivated()
	{
		return cooldownAfterActivated;
	}

	public VfxAtLoc GetOffCooldownVFX()
	{
		return offCooldownVFX;
	}

	/// <summary>
	/// The floor-crossing flag is ignored on any card that is not a unit ability.
	/// </summary>
	public bool CanAbilityTargetOtherFloors()
	{
		return isUnitAbility && canAbilityTargetOtherFloors;
	}
	
	public string GetArtistAttribution()
	{
		return artistAttribution;
	}

	// Note this is currently a guess based on the first effect. In the future a card can have multiple effects with
	// different targeting methods.
	public CardTargetMode GetCardTargetMode()
	{
		// With no effects, the mode stays Other.
		var targetMode = CardTargetMode.Other;
		var effects = GetEffects();
		if (effects != null && effects.Count > 0)
		{
			targetMode = effects[0].GetTargetMode().GetCardTargetMode();
		}

		return targetMode;
	}

	public CardInitialKeyboardTarget GetInitialKeyboardTarget()
	{
		return initialKeyboardTarget;
	}

	public Texture2D GetQueryableSprite()
	{
		return null;
	}

	public ClassData GetLinkedClass()
	{
		return linkedClass;
	}

	public string GetLinkedClassID()
	{
		// Unity's object truth test treats a missing or destroyed class as absent, which gives an
		// empty ID.
		return linkedClass ? linkedClass.GetID() : string.Empty;
	}

	public int GetUnlockLevel()
	{
		return unlockLevel;
	}

	/// <summary>
	/// Mastery is tracked under the linked card's ID when one is set, so several cards can share
	/// one mastery record.
	/// </summary>
	public string GetMasteryCardDataID()
	{
		return linkedMasteryCard ? linkedMasteryCard.GetID() : GetID();
	}

	public List<CardData> GetSharedDiscoveryCards() { return sharedDiscoveryCards; }
	public List<CardData> GetSharedMasteryCards()   { return sharedMasteryCards; }

	/// <summary>
	/// A card is listed only if it is not archived, has no linked mastery card, is neither a unit
	/// nor a room ability, and is not explicitly hidden.
	/// </summary>
	public bool ShouldAppearInLogbook()
	{
		return !IsArchived
		&& linkedMasteryCard == null
		&& !IsUnitAbility()
		&& !IsRoomAbility()
		&& !hideInLogbook;
	}
	
	/// <summary>
	/// Only logbook-visible cards of the Monster, Spell, Equipment or TrainRoomAttachment types
	/// count.
	/// </summary>
	public bool ShouldCountTowardsMastery()
	{
		return ShouldAppearInLogbook()
		    && !ignoreWhenCountingMastery
		    && (cardType == CardType.Monster || cardType == CardType.Spell || cardType == CardType.Equipment || cardType == CardType.TrainRoomAttachment);
	}

	/// <summary>
	/// Core mastery also excludes any card that requires a DLC and any card linked to a class that
	/// is not a launch clan; cards with no linked class still count.
	/// </summary>
	public bool ShouldCountTowardsCoreMastery()
	{
		return ShouldCountTowardsMastery()
			&& requiredDLC == DLC.None
			&& (linkedClass == null
			     || linkedClass.IsLaunchClan());
	}

	/// <summary>
	/// Scans each effect's character parameter for a subtype keyed "SubtypesData_BannerUnit". The
	/// inner break only leaves the subtype loop, so the result flag is checked again to leave the
	/// effect loop. Effects without a character or without subtypes are skipped.
	/// </summary>
	public bool IsBannerUnit()
	{
		bool result = false;
		foreach (var effect in GetEffects())
		{
			var subtypes = effect.GetParamCharacterData()?.GetSubtypes();
			if (subtypes != null)
			{
				foreach (SubtypeData subtype in subtypes)
				{
					if (subtype.Key == "SubtypesData_BannerUnit")
					{
						result = true;
						break;
					}
				}

				if (result)
				{
					break;
				}
			}
		}

		return result;
	}

	public List<string> GetCardLoreTooltipKeys()
	{
		return cardLoreTooltipKeys;
	}

	/// <summary>
	/// Only Monster cards are checked. The first effect whose state name is the spawn-monster state
	/// decides, and its character parameter is returned even if null, so a later spawn effect is
	/// never consulted.
	/// </summary>
	public CharacterData GetSpawnCharacterData()
	{
		if (GetCardType() == CardType.Monster)
		{
			foreach (var effect in GetEffects())
			{
				if (effect.GetEffectStateName() == "CardEffectSpawnMonster")
				{
					return effect.GetParamCharacterData();
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Returns the card parameter of the first level-monster trait, or null when no trait has that
	/// state name.
	/// </summary>
	public CardData GetLeveledUpCard()
	{
		for(int i=0;i<traits.Count;i++)
		{
			if (traits[i].GetTraitStateName().Equals("CardTraitLevelMonsterState"))
			{
				return traits[i].GetCardDataParam();
			}
		}
		return null;
	}

	/// <summary>
	/// Adds entries without checking for duplicates, so a list passed in can receive the same card
	/// more than once. The linked mastery card and anything the spawned character references are
	/// added alongside the effect, trait and trigger references.
	/// </summary>
	public void CollectReferencedCards(ICollection<CardData> collected, BalanceData balanceData)
	{
		foreach (var effect in effects)
		{
			effect.CollectReferencedCards(collected);
		}

		foreach (var traitData in traits)
		{
			traitData.CollectReferencedCards(collected);
		}
		
		foreach (var dataTrigger in triggers)
		{
			dataTrigger.CollectReferencedCards(collected);
		}

		if (linkedMasteryCard != null)
		{
			collected.Add(linkedMasteryCard);
		}
		
		var spawnCharacterData = GetSpawnCharacterData();
		if (spawnCharacterData != null)
		{
			spawnCharacterData.CollectReferencedCards(collected, balanceData);
		}
	}

	/// <summary>
	/// Besides direct effect and trigger references, a champion spawn adds the characters named by
	/// the effects of every character trigger upgrade in its upgrade tree from the balance data.
	/// </summary>
	public void CollectReferencedCharacters(ICollection<CharacterData> collected, BalanceData balanceData)
	{
		foreach (var effect in effects)
		{
			effect.CollectReferencedCharacters(collected);
		}
		
		foreach (var dataTrigger in triggers)
		{
			dataTrigger.CollectReferencedCharacters(collected);
		}
		
		var spawnCharacterData = GetSpawnCharacterData();

		if ((spawnCharacterData != null) && spawnCharacterData.IsChampion())
		{
			var cardUpgradeTreeData = ChampionUpgradeRewardData.GetUpgradeTree(spawnCharacterData, balanceData);
			if (cardUpgradeTreeData != null)
			{
				foreach (var upgradeTreeData in cardUpgradeTreeData.GetUpgradeTrees())
				{
					foreach (var upgradeData in upgradeTreeData.GetCardUpgrades())
					{
						foreach (var upgradeEffectTrigger in upgradeData.GetCharacterTriggerUpgrades())
						{
							foreach (var effect in upgradeEffectTrigger.GetEffects())
							{
								effect.CollectReferencedCharacters(collected);
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Grows cards in place to include every card reachable through CollectReferencedCards. A
	/// pooled list seeded with the starting cards serves as the work stack. A card is pushed only
	/// when it is first added to the set, so each card is expanded once and reference cycles end.
	/// Example: start with {A}, where A references B, and B references A and C. Popping A adds B;
	/// popping B adds only C; popping C adds nothing, which leaves {A, B, C}.
	/// </summary>
	public static void AddCardsReferencedByCards(HashSet<CardData> cards, BalanceData balanceData)
	{
		using var _ = GenericPools.GetList(out var queue, cards);
		using var __ = GenericPools.GetList(out List<CardData> referencedCards);
		referencedCards.EnsureCapacity(10);

		while (queue.Count > 0)
		{
			// Null cards are skipped rather than expanded.
			if (!queue.TryPop(out var card) || card == null)
			{
				continue;
			}

			// Cleared on each pass because CollectReferencedCards only appends.
			referencedCards.Clear();
			card.CollectReferencedCards(referencedCards, balanceData);
			foreach (var referencedCard in referencedCards)
			{
				if (!cards.Contains(referencedCard))
				{
					cards.Add(referencedCard);
					queue.Push(referencedCard);
				}
			}
		}
	}
	
	/// <summary>
	/// Reports only the card art reference; VFX references are reported through
	/// VfxAddressablesOwner instead.
	/// </summary>
	public void GetAddressableAssets(List<AssetReference> addressableAssets)
	{
		addressableAssets?.Add(cardArtPrefabVariantRef);
	}
	
	/// <summary>
	/// Gathers the off-cooldown and special-edge VFX first. It then gathers the applied and
	/// applied-to-self VFX of effects inside the card trigger upgrades carried by traits, and
	/// finally those of the card's own effects. Any null VFX is skipped.
	/// </summary>
	public void GetVfxAddressableAssets(List<AssetReference> addressableAssets)
	{
		offCooldownVFX?.GetAddressableAssets(addressableAssets);
		specialEdgeVFX?.GetAddressableAssets(addressableAssets);

		foreach (CardTraitData trait in GetTraits())
		{
			CardUpgradeData upgradeData = trait.GetCardUpgradeDataParam();
			if (upgradeData != null)
			{
				foreach (CardTriggerEffectData cardTrigger in upgradeData.GetCardTriggerUpgrades())
				{
					foreach (CardEffectData cardEffect in cardTrigger.GetCardEffects())
					{
						cardEffect.GetAppliedToSelfVFX()?.GetAddressableAssets(addressableAssets);
						cardEffect.GetAppliedVFX()?.GetAddressableAssets(addressableAssets);
					}
				}
			}
		}
		
		foreach (CardEffectData cardEffect in GetEffects())
		{
			cardEffect.GetAppliedToSelfVFX()?.GetAddressableAssets(addressableAssets);
			cardEffect.GetAppliedVFX()?.GetAddressableAssets(addressableAssets);
		}
	}
	
	// Monster Card Specific DataAccessor functions
	public bool IsSpawnerCard()
	{
		return cardType == CardType.Monster;
	}

	/// <summary>
	/// Returns zero for non-Monster cards or when no spawned character is found.
	/// </summary>
	public int GetSize(bool ignoreTempUpgrade=true)
	{
		if (IsSpawnerCard())
		{
			var spawnedCharacterData = GetSpawnCharacterData();
			if (spawnedCharacterData)
			{
				return spawnedCharacterData.GetSize();
			}
		}
		return 0;
	}

	/// <summary>
	/// Returns false and leaves the list untouched for non-Monster cards or when there is no
	/// spawned character; otherwise replaces the list's contents with the character's starting
	/// status effects.
	/// </summary>
	public bool TryGetStatusEffects(List<StatusEffectStackData> list)
	{
		if (!IsSpawnerCard())
		{
			return false;
		}

		var spawnedCharacterData = GetSpawnCharacterData();
		if (spawnedCharacterData == null)
		{
			return false;
		}
		list.Clear();
		list.AddRange(spawnedCharacterData.GetStartingStatusEffects());
		return true;
	}

	/// <summary>
	/// True when any Activated trigger includes a remove-ability effect, matched by state name.
	/// </summary>
	public bool DoesAbilityRemoveSelf()
	{
		foreach (var trigger in triggers)
		{
			if (trigger.GetTrigger() == CardTriggerType.Activated)
			{
				foreach (var effect in trigger.GetCardEffects())
				{
					if (effect.GetEffectStateName() == nameof(CardEffectRemoveAbility))
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// An index at or past the end returns null instead of throwing; GetCardTraitDataOrState and
	/// GetCardTriggerDataOrState follow the same rule.
	/// </summary>
	public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
	{
		if (effectIdx < effects.Count)
		{
			return effects[effectIdx];
		}
		return null;
	}

	public int GetNumTraits()
	{
		return traits.Count;
	}

	public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx)
	{
		if (traitIdx < traits.Count)
		{
			return traits[traitIdx];
		}
		return null;
	}
	
	public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx)
	{
		if (triggerIdx < triggers.Count)
		{
			return triggers[triggerIdx];
		}
		return null;
	}
	
	/// <summary>
	/// Same bound rule, applied to the character triggers in effectTriggers.
	/// </summary>
	public CharacterTriggerData GetCharacterTriggerData(int triggerIdx)
	{
		if (triggerIdx >= effectTriggers.Count)
		{
			return null;
		}
		return effectTriggers[triggerIdx];
	}

	public string GetDebugName()
	{
		return GetAssetKey();
	}

	/// <summary>
	/// Parsing and value lookup for localization parameters are delegated to CardState and
	/// CardTextReplacements, with this data as the source card.
	/// </summary>
	public TranslationToken ParseLocalizationParameter(string param)
	{
		return CardState.ParseCardTextReplacementParam(this, param);
	}

	public RoomModifierData GetRoomModifierData(int index)
	{
		return null;
	}

	public string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
	{
		return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext);
	}

	public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
	{
		return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out _);
	}

	public int GetCardPlayedCostStatModifier()
	{
		return 0;
	}
	
	/// <summary>
	/// Exposes the authored starting upgrades through a read-only interface.
	/// </summary>
	public IReadOnlyList<CardUpgradeData> GetUpgradeData()
	{
		return startingUpgrades;
	}

	[SerializeField]
	private List<CardUpgradeData> startingUpgrades = new List<CardUpgradeData>();
}
