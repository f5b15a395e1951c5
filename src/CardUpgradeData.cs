/*
 * Holds the authored settings of one card upgrade as a Unity asset: stat bonuses, cost reductions,
 * ability swaps, status effects, traits, triggers, room modifiers, filters and VFX. Most members
 * are getters that hand back the serialized field directly, so list getters return the same list
 * object the asset holds. GetCardText builds a card description from the status effects, triggers,
 * unit ability and room modifiers. It writes into a pooled StringBuilder that is returned when the
 * using block ends. The localization members send parameter tokens through CardTextReplacements,
 * and GetCardTextReplacementValueForCardUpgrade wraps modified or negative values in highlight and
 * nobr tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using LansaLix;
using UnityEngine;

/// <summary>
/// The unlock, rarity and effect-lookup members required by the implemented interfaces mostly
/// return fixed values here, such as null, zero, an empty string or Common.
/// </summary>
[CreateAssetMenu(fileName = "CardUpgradeData", menuName = "Hades/CardUpgrade", order = 2004)]
public sealed class CardUpgradeData : GameData, IUnlockableData, IHasRarity, ILocalizationEffectPower
{
	/// <summary>
	/// Holds a localization key rather than display text; the text is resolved through Localize or
	/// LocalizeEnglish when shown.
	/// </summary>
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string upgradeTitleKey;
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string upgradeDescriptionKey;
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string upgradeNotificationKey;
	[SerializeField]
	private Sprite upgradeIcon;
	[SerializeField]
	private bool isRegionRunUpgrade;
	[SerializeField]
	private bool allowSecondaryTooltipPlacement = true;
	[SerializeField]
	private bool hideUpgradeIconOnCard;
	[SerializeField]
	[Tooltip("Upgrades will be displayed in green text when this is true. Also affects tooltips showing that this upgrade was added to the card.")]
	private bool useUpgradeHighlightTextTags = true;
	[SerializeField]
	[Tooltip("Upgrades will be displayed on cards this is true.")]
	private bool showUpgradeDescriptionOnCards;
	[SerializeField]
	[Tooltip("This upgrade can only be added to a CardStateModifiers once.")]
	private bool isUnique;
	[SerializeField]
	[Tooltip("This upgrade can't be copied to cloned cards or units")]
	private bool excludeFromClones;
	[SerializeField]
	[Tooltip("Disable automatic popup notifs for upgrade status effects (must be handled manually)")]
	private bool skipDefaultStatusEffectNotif;
	/// <summary>
	/// Plain integer bonuses are stored unclamped, and getters return them as authored, including
	/// zero or negative values.
	/// </summary>
	[SerializeField]
	private int bonusDamage;
	[SerializeField]
	private int bonusHP;
	[SerializeField]
	private int unhealedBonusHP;
	[SerializeField]
	private int costReduction;
	[SerializeField]
	private int xCostReduction;
	[SerializeField]
	private int bonusHeal;
	[SerializeField]
	private int bonusSize;
	[SerializeField]
	[Tooltip("If true, the upgrade will only be applied if the room has enough capacity to fit the unit.")]
	private bool restrictSizeToRoomCapacity;
	[SerializeField]
	private int bonusEquipment;
	[SerializeField]
	private int bonusUpgradeSlotCount;
	[SerializeField]
	private CardData unitAbilityUpgrade;
	[SerializeField]
	private bool doNotReplaceExistingUnitAbility;
	[SerializeField]
	private CardData roomAbilityUpgrade;
	[SerializeField]
	private bool upgradeWillBeScaledByNonMagicPowerTrait;
	/// <summary>
	/// This list has no initializer. GetParamStatusEffectStackDataModified treats null as empty,
	/// but GetCardText iterates it directly.
	/// </summary>
	[SerializeField]
	private List<StatusEffectStackData> statusEffectUpgrades;
	/// <summary>
	/// No initializer here either. HasTrait treats null as empty, while GetNumTraits and
	/// GetCardTraitDataOrState read Count directly.
	/// </summary>
	[SerializeField]
	private List<CardTraitData> traitDataUpgrades;
	[SerializeField]
	private List<string> removeTraitUpgrades;
	[SerializeField]
	private List<CharacterTriggerData> triggerUpgrades = new List<CharacterTriggerData>();
	[SerializeField]
	private List<CardTriggerEffectData> cardTriggerUpgrades = new List<CardTriggerEffectData>();
	[SerializeField]
	private List<RoomModifierData> roomModifierUpgrades = new List<RoomModifierData>();
	[SerializeField]
	private List<CardUpgradeMaskData> filters = new List<CardUpgradeMaskData>();
	[SerializeField]
	private List<CardUpgradeData> upgradesToRemove = new List<CardUpgradeData>();
	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	private VfxAtLoc appliedVFX;
	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	private VfxAtLoc removedVFX;
	[SerializeField]
	[VfxAtLoc(VfxAtLoc.LocAttr.Character)]
	private VfxAtLoc persistentVFX;

	/// <summary>
	/// Resolves the title key through LocalizeEnglish instead of the active language, so the result
	/// is the same whatever locale is set.
	/// </summary>
	public string Cheat_GetNameEnglish()
	{
		return GetUpgradeTitleKey().LocalizeEnglish();
	}

	/// <summary>
	/// Uses the Unity object name as the key, so renaming the asset changes this key and
	/// GetDebugName.
	/// </summary>
	public string GetAssetKey()
	{
		return name;
	}

	public string GetUpgradeTitleKey()
	{
		return upgradeTitleKey;
	}

	public string GetUpgradeDescriptionKey()
	{
		return upgradeDescriptionKey;
	}

	public string GetUpgradeNotificationKey()
	{
		return upgradeNotificationKey;
	}

	public Sprite GetUpgradeIcon()
	{
		return upgradeIcon;
	}

	public bool GetIsRegionRunUpgrade()
	{
		return isRegionRunUpgrade;
	}

	public bool GetAllowSecondaryTooltipPlacement()
	{
		return allowSecondaryTooltipPlacement;
	}

	public bool GetHideUpgradeIconOnCard()
	{
		return hideUpgradeIconOnCard;
	}

	public bool GetUseUpgradeHighlightTextTags()
	{
		return useUpgradeHighlightTextTags;
	}

	public bool GetExcludeFromClones()
	{
		return excludeFromClones;
	}

	public bool GetSkipDefaultStatusEffectNotif()
	{
		return skipDefaultStatusEffectNotif;
	}

	public bool GetShowUpgradeDescriptionOnCards()
	{
		return showUpgradeDescriptionOnCards;
	}

	public bool IsUnique()
	{
		return isUnique;
	}

	public int GetBonusDamage()
	{
		return bonusDamage;
	}

	public int GetBonusHP()
	{
		return bonusHP;
	}

	public int GetUnhealedBonusHP()
	{
		return unhealedBonusHP;
	}

	public int GetCostReduction()
	{
		return costReduction;
	}

	public int GetXCostReduction()
	{
		return xCostReduction;
	}

	public int GetBonusHeal()
	{
		return bonusHeal;
	}

	public int GetBonusSize()
	{
		return bonusSize;
	}

	public bool GetRestrictSizeToRoomCapacity()
	{
		return restrictSizeToRoomCapacity;
	}

	public int GetBonusEquipment()
	{
		return bonusEquipment;
	}

	public int GetBonusUpgradeSlotCount()
	{
		return bonusUpgradeSlotCount;
	}

	public CardData GetUnitAbilityUpgrade()
	{
		return unitAbilityUpgrade;
	}

	public CardData GetRoomAbilityUpgrade()
	{
		return roomAbilityUpgrade;
	}

	public bool GetDoNotReplaceExistingUnitAbility()
	{
		return doNotReplaceExistingUnitAbility;
	}

	public bool GetUpgradeWillBeScaledByNonMagicPowerTrait()
	{
		return upgradeWillBeScaledByNonMagicPowerTrait;
	}

	public List<StatusEffectStackData> GetStatusEffectUpgrades()
	{
		return statusEffectUpgrades;
	}

	/// <summary>
	/// Bonus damage counts only when it differs from bonusHeal. For example, damage 3 with heal 3
	/// and zero HP and size gives false, while damage 3 with heal 0 gives true. unhealedBonusHP and
	/// bonusEquipment are not checked.
	/// </summary>
	public bool HasUnitStatUpgrade()
	{
		if ((bonusDamage != 0 && bonusDamage != bonusHeal) || bonusHP != 0 || bonusSize != 0)
		{
			return true;
		}
		return false;
	}

	public List<CardTraitData> GetTraitDataUpgrades()
	{
		return traitDataUpgrades;
	}

	public List<string> GetRemoveTraitUpgrades()
	{
		return removeTraitUpgrades;
	}

	public List<CharacterTriggerData> GetCharacterTriggerUpgrades()
	{
		return triggerUpgrades;
	}

	public List<CardTriggerEffectData> GetCardTriggerUpgrades()
	{
		return cardTriggerUpgrades;
	}

	public List<RoomModifierData> GetRoomModifierUpgrades()
	{
		return roomModifierUpgrades;
	}

	public List<CardUpgradeMaskData> GetFilters()
	{
		return filters;
	}

	public List<CardUpgradeData> GetUpgradesToRemove()
	{
		return upgradesToRemove;
	}

	public VfxAtLoc GetAppliedVFX()
	{
		return appliedVFX;
	}

	public VfxAtLoc GetRemovedVFX()
	{
		return removedVFX;
	}

	public VfxAtLoc GetPersistentVFX()
	{
		return persistentVFX;
	}

	/// <summary>
	/// Only room modifier upgrades are asked for referenced characters; triggers and abilities add
	/// nothing to the collection.
	/// </summary>
	public void CollectReferencedCharacters(ICollection<CharacterData> collected)
	{
		foreach (RoomModifierData roomModifierUpgrade in roomModifierUpgrades)
		{
			roomModifierUpgrade.CollectReferencedCharacters(collected);
		}
	}

	/// <summary>
	/// Sections are appended in a fixed order: status effects, then character triggers, then the
	/// unit ability, then room modifiers. relicManager and saveManager are not read in this body.
	/// </summary>
	public void GetCardText(out string text, CardState cardState, RelicManager relicManager = null, SaveManager saveManager = null, bool dualityAlreadyApplied=true)
	{
		using (GenericPools.GetStringBuilder(out var builder))
		{
			bool shouldShowGeneratedText = LocalizationUtil.ShouldShowGeneratedText();
			bool anythingWritten = false;
			// A status effect that reports paramShown marks text as written, so the first trigger
			// shown after it starts on a new line.
			foreach (StatusEffectStackData statusEffectUpgrade in statusEffectUpgrades)
			{
				CardTextHelper.SetUnupgradedStatusEffectText(cardState, builder, statusEffectUpgrade, out var paramShown, dualityAlreadyApplied);
				if (paramShown)
				{
					anythingWritten = true;
				}
			}
			foreach (CharacterTriggerData triggerUpgrade in triggerUpgrades)
			{
				// Special ability triggers are skipped entirely and never affect the newline
				// state.
				if (CharacterTriggerData.IsSpecialAbilityTrigger(triggerUpgrade.GetTrigger()))
				{
					continue;
				}
				bool hasTranslation = triggerUpgrade.GetDescriptionKey().HasTranslation();
				// A trigger without a translation still counts as written when generated text is
				// enabled, but only its translated form adds text.
				if (hasTranslation || shouldShowGeneratedText)
				{
					if (anythingWritten)
					{
						builder.Append(Environment.NewLine);
					}
					string keywordText = triggerUpgrade.GetKeywordText(true);
					if (hasTranslation)
					{
						string triggerText = triggerUpgrade.GetDescriptionKey().Localize(new CardEffectLocalizationContext(triggerUpgrade, null, cardState));
						// Keyword and localized description are joined through the
						// "TextFormat_Colon" pattern, with the keyword as the first argument.
						builder.AppendFormat("TextFormat_Colon".Localize(), keywordText, triggerText);
					}
					anythingWritten = true;
				}
			}
			if (unitAbilityUpgrade != null)
			{
				// The newline here is unconditional, so the unit ability line starts with a line
				// break even when nothing came before it.
				builder.Append(Environment.NewLine);
				builder.Append(GenerateUnitOrRoomAbilityCardText(unitAbilityUpgrade));
			}
			// Commas are used only when more than one modifier has visible text. Each visible
			// modifier except the one at the last list index is followed by ", ".
			bool value = roomModifierUpgrades.FindAll((RoomModifierData modifier) => modifier.HasVisibleCardText()).Count > 1;
			for (int i = 0; i < roomModifierUpgrades.Count; i++)
			{
				if (roomModifierUpgrades[i].HasVisibleCardText())
				{
					// The localized class name is shown instead of the description when the
					// modifier asks to use its title. The description is used only if it has a
					// translation.
					if (roomModifierUpgrades[i].GetUseTitleForCardDescription())
					{
						builder.Append(roomModifierUpgrades[i].GetRoomStateModifierClassName().Localize());
					}
					else if (roomModifierUpgrades[i].GetDescriptionKey().HasTranslation())
					{
						builder.Append(roomModifierUpgrades[i].GetDescriptionKey().Localize());
					}
					if (value && i < roomModifierUpgrades.Count - 1)
					{
						builder.Append(", ");
					}
				}
			}
			text = builder.ToString();
		}
	}

	/// <summary>
	/// Nests two formats: the "ability" replacement label and the localized ability name go through
	/// "TextFormat_Colon", and that result goes through "TextFormat_Period".
	/// </summary>
	public static string GenerateUnitOrRoomAbilityCardText(CardData unitAbility)
	{
		string replacementTranslation = LocalizationManager.GetReplacementTranslation("ability");
		string arg = unitAbility.GetNameKey().Localize();
		string text = string.Format("TextFormat_Colon".Localize(), replacementTranslation, arg);
		return string.Format("TextFormat_Period".Localize(), text);
	}

	/// <summary>
	/// These unlock members are constant: no linked class, an empty class id and unlock level 0.
	/// </summary>
	public ClassData GetLinkedClass()
	{
		return null;
	}

	public string GetLinkedClassID()
	{
		return string.Empty;
	}

	public int GetUnlockLevel()
	{
		return 0;
	}

	public CollectableRarity GetRarity()
	{
		return CollectableRarity.Common;
	}

	/// <summary>
	/// Matches on the type's simple Name against the stored trait state name, so namespaces are
	/// ignored and renaming the trait class breaks the match.
	/// </summary>
	public bool HasTrait<T>() where T : ICardTraitDataOrState
	{
		if (traitDataUpgrades != null)
		{
			foreach (CardTraitData traitDataUpgrade in traitDataUpgrades)
			{
				if (traitDataUpgrade.GetTraitStateName() == typeof(T).Name)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Returns on the first trigger whose kind equals the query; duplicates make no difference.
	/// </summary>
	public bool HasCharacterTriggerUpgrade(CharacterTriggerData.Trigger triggerQuery)
	{
		foreach (CharacterTriggerData triggerUpgrade in triggerUpgrades)
		{
			if (triggerUpgrade.GetTrigger() == triggerQuery)
			{
				return true;
			}
		}
		return false;
	}

	public bool HasMoonPhaseCharacterTrigger()
	{
		foreach (CharacterTriggerData triggerUpgrade in triggerUpgrades)
		{
			if (triggerUpgrade.GetTrigger().GetIsMoonPhaseShiftTrigger())
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Like HasTrait, this compares the stored class name to the type's simple Name.
	/// </summary>
	public bool HasRoomStateModifier<T>() where T : IRoomStateModifier
	{
		foreach (RoomModifierData roomModifierUpgrade in roomModifierUpgrades)
		{
			if (roomModifierUpgrade.GetRoomStateModifierClassName() == typeof(T).Name)
			{
				return true;
			}
		}
		return false;
	}

	public string GetDebugName()
	{
		return GetAssetKey();
	}

	/// <summary>
	/// An upgrade exposes no card effects, so every index gives null.
	/// </summary>
	public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
	{
		return null;
	}

	public int GetNumTraits()
	{
		return traitDataUpgrades.Count;
	}

	/// <summary>
	/// Only the upper bound is checked: an index at or past Count gives null, and a negative index
	/// reaches the List indexer, which throws.
	/// </summary>
	public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx)
	{
		if (traitIdx < traitDataUpgrades.Count)
		{
			return traitDataUpgrades[traitIdx];
		}
		return null;
	}

	public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx)
	{
		if (triggerIdx < cardTriggerUpgrades.Count)
		{
			return cardTriggerUpgrades[triggerIdx];
		}
		return null;
	}

	public CharacterTriggerData GetCharacterTriggerData(int triggerIdx)
	{
		if (triggerIdx < triggerUpgrades.Count)
		{
			return triggerUpgrades[triggerIdx];
		}
		return null;
	}

	public TranslationToken ParseLocalizationParameter(string param)
	{
		return CardTextReplacements.ParseCardTextReplacementIntegerParam(this, param);
	}

	public RoomModifierData GetRoomModifierData(int index)
	{
		if (index < roomModifierUpgrades.Count)
		{
			return roomModifierUpgrades[index];
		}
		return null;
	}

	public string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
	{
		return GetCardTextReplacementValueForCardUpgrade(this, relicManager, saveManager, characterContext, token, cardContext);
	}

	/// <summary>
	/// The modified flag from the replacement lookup is discarded; only the integer, or null, is
	/// returned for plural choice.
	/// </summary>
	public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
	{
		bool flag;
		return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out flag);
	}

	public int GetCardPlayedCostStatModifier()
	{
		return 0;
	}

	public IReadOnlyList<CardUpgradeData> GetUpgradeData()
	{
		return null;
	}

	/// <summary>
	/// Null or empty lists give a shared empty array. Otherwise the list is copied to an array
	/// before the modifiers are applied.
	/// </summary>
	public StatusEffectStackData[] GetParamStatusEffectStackDataModified(RelicManager relicManager, CharacterState onCharacter, CardState cardContext, bool includeAdders = true, bool applyDuality = false)
	{
		if (statusEffectUpgrades == null || statusEffectUpgrades.Count == 0)
		{
			return Array.Empty<StatusEffectStackData>();
		}
		return GameEffectHelper.GetParamStatusEffectStackDataModified(statusEffectUpgrades.ToArray(), onCharacter, cardContext, relicManager, includeAdders, applyDuality);
	}

	/// <summary>
	/// A string replacement is tried first and an integer replacement second, and an empty string
	/// is returned if neither exists. For example, an unmodified value of -2 becomes
	/// "&lt;nobr&gt;-2&lt;/nobr&gt;". A modified value of 5 goes through
	/// "TextFormat_ModifiedPower", is wrapped in tempUpgradeHighlight tags, and is then wrapped in
	/// nobr.
	/// </summary>
	public static string GetCardTextReplacementValueForCardUpgrade(CardUpgradeData cardData, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, TranslationToken token, CardState cardState, bool suppressHighlight = false)
	{
		string cardTextReplacementStringValue = CardTextReplacements.GetCardTextReplacementStringValue(cardData, relicManager, token, out var paramModified);
		bool isNegative = false;
		if (cardTextReplacementStringValue.IsNullOrEmpty())
		{
			int? cardTextReplacementIntegerValue = CardTextReplacements.GetCardTextReplacementIntegerValue(cardData, relicManager, saveManager, characterContext, token, cardState, out paramModified);
			if (!cardTextReplacementIntegerValue.HasValue)
			{
				return string.Empty;
			}
			cardTextReplacementStringValue = cardTextReplacementIntegerValue.Value.ToString();
			// Negativity is known only on the integer path, so a string replacement never gets
			// nobr unless it is modified.
			isNegative = cardTextReplacementIntegerValue.Value < 0;
		}
		if (paramModified)
		{
			if (suppressHighlight)
			{
				// With the highlight suppressed, a modified value stays plain text, but it still
				// gets the nobr wrapper below.
				cardTextReplacementStringValue = cardTextReplacementStringValue ?? "";
			}
			else
			{
				cardTextReplacementStringValue = string.Format("TextFormat_ModifiedPower".Localize(), cardTextReplacementStringValue);
				cardTextReplacementStringValue = $"<{"tempUpgradeHighlight"}>{cardTextReplacementStringValue}</{"tempUpgradeHighlight"}>";
			}
		}
		string nobrOpen = ((!(isNegative || paramModified)) ? string.Empty : "<nobr>");
		string nobrClose = ((!(isNegative || paramModified)) ? string.Empty : "</nobr>");
		return nobrOpen + cardTextReplacementStringValue + nobrClose;
	}
}
