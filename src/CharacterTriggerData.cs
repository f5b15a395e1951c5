/*
 * Holds the serialized data for one character trigger: the game event it reacts to, the card
 * effects it runs, and flags for its text, tooltip and notification display. Static tables map
 * each trigger to a localization key prefix and to its UI visibility. GetTriggerText joins that
 * prefix with a suffix to build keyword and tooltip text. The class also answers
 * ILocalizationEffectPower queries, so the shared card-text helpers can resolve description
 * parameters against it. It exposes effects only and reports no traits, card triggers, room
 * modifiers or upgrades. CharacterTriggerState copies most of these values at setup and reads the
 * suppression flag from here.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public sealed class CharacterTriggerData : ILocalizationEffectPower
{
	/// <summary>
	/// Unity serializes enum fields by their integer value, so assets store these numbers; each
	/// member keeps its explicit number, and changing one would make existing data point at a
	/// different trigger.
	/// </summary>
	public enum Trigger
	{
		OnDeath = 0,
		PostCombat = 1,
		OnSpawn = 2,
		OnAttacking = 3,
		OnKill = 4,
		OnAnyHeroDeathOnFloor = 5,
		OnAnyMonsterDeathOnFloor = 6,
		OnHeal = 7,
		OnTeamTurnBegin = 8,
		PreCombat = 12,
		PostAscension = 13,
		PostCombatHealing = 14,
		OnHit = 15,
		AfterSpawnEnchant = 16,
		PostDescension = 17,
		OnAnyUnitDeathOnFloor = 18,
		CardSpellPlayed = 19,
		CardMonsterPlayed = 20,
		EndTurnPreHandDiscard = 21,
		OnFeed = 22,
		OnEaten = 23,
		OnTurnBegin = 24,
		OnBurnout = 25,
		OnSpawnNotFromCard = 26,
		OnUnscaledSpawn = 27,
		PostAttemptedAscension = 28,
		PostAttemptedDescension = 29,
		OnHatched = 30,
		CardCorruptPlayed = 31,
		CorruptionAdded = 32,
		OnArmorAdded = 33,
		OnFoodSpawn = 34,
		CardExhausted = 35,
		OnRemoveHatch = 37,
		OnOwnAbilityActivated = 38,
		OnSentry = 39,
		RegalCountAdded = 40,
		OnUnitAbilityAvailable = 41,
		OnUnitAbilityUnavailable = 42,
		OnShift = 43,
		OnEquipmentAdded = 44,
		OnEquipmentRemoved = 45,
		OnDeathwish = 46,
		OnDeathwishLost = 47,
		OnValiant = 48,
		OnEncounterComplete = 49,
		OnPyregelAdded = 50,
		OnMoonPhaseShift = 51,
		OnEquipmentAddedToAny = 52,
		OnTimebomb = 53,
		OnReanimated = 54,
		OnGraftEquipmentAdded = 55,
		OnNewStatusEffectAdded = 56,
		OnQueuedStatusEffectToAdd = 57,
		OnMoonLit = 58,
		OnMoonShade = 59,
		OnMoonlitLost = 60,
		OnMoonshadeLost = 61,
		OnTroopAdded = 62,
		OnTroopRemoved = 63,
		OnTrainRoomLoop = 64,
		OnStatusEffectChanged = 65,
		OnAttackingBeforeDamage = 66,
		OnSilence = 67,
		OnSilenceLost = 68,
		OnPreOwnAbilityActivated = 69,
		OnReinforced = 70,
		OnExhaustedUnitSpawned = 71
	}

	public enum DisplayCategory
	{
		Normal = 0,
		Persistent = 1,
		Heal = 2,
		StateModifier = 3
	}

	[SerializeField]
	private Trigger trigger;

	/// <summary>
	/// The constructor replaces this with a one-element list, and CharacterTriggerState builds one
	/// CardEffectState per entry.
	/// </summary>
	[SerializeField]
	private List<CardEffectData> effects = new List<CardEffectData>();

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string descriptionKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	[Tooltip("Used when this trigger fires in addition to the default violet trigger notification")]
	private string additionalTextOnTriggerKey;

	[SerializeField]
	[Tooltip("Whether the additional text on trigger should only be shown when the trigger has an effect that successfully fires")]
	private bool showAdditionalTriggerTextOnSuccessOnly;

	[SerializeField]
	[Tooltip("Determines if hint text should be displayed in the character tooltip for this trigger")]
	private bool displayEffectHintText;

	/// <summary>
	/// FormerlySerializedAs lets assets saved under the field name hideTriggerTooltip load into
	/// this field. Besides tooltips, CharacterTriggerState reads this flag to block display on the
	/// character, tooltip display and trigger notifications.
	/// </summary>
	[FormerlySerializedAs("hideTriggerTooltip")]
	[SerializeField]
	[Tooltip("The tooltip for this trigger will be hidden when enabled (tooltips for effects within this trigger will still display)")]
	private bool hideVisualAndIgnoreSilence;

	[SerializeField]
	[Tooltip("Allows additional tooltips from the trigger effects to be shown when the visual is hidden")]
	private bool allowAdditionalTooltipsWhenVisualIsHidden;

	[SerializeField]
	[Tooltip("We won't travel to the room and show the trigger notification")]
	private bool suppressTriggerNotification;

	/// <summary>
	/// This field and the ones below are exposed through plain getters and are not acted on within
	/// this class.
	/// </summary>
	[SerializeField]
	private int triggerAtThreshold;

	[SerializeField]
	private bool triggerOnce;

	[SerializeField]
	private bool onlyTriggerIfEquipped;

	[SerializeField]
	private bool removeOnRelentlessChange;

	/// <summary>
	/// Instances built by the constructor leave both required-status lists null, so callers of the
	/// getters must allow for null.
	/// </summary>
	[SerializeField]
	private List<StatusEffectStackData> requiredStatusEffects;

	[SerializeField]
	private List<StatusEffectStackData> requiredStatusEffectsForDyingCharacter;

	/// <summary>
	/// A public table of six triggers; this class only declares it and never consults it.
	/// </summary>
	public static readonly List<Trigger> TriggersWithoutDelay = new List<Trigger>
	{
		Trigger.OnAttacking,
		Trigger.OnKill,
		Trigger.OnOwnAbilityActivated,
		Trigger.OnPreOwnAbilityActivated,
		Trigger.OnUnitAbilityUnavailable,
		Trigger.OnAttackingBeforeDamage
	};

	/// <summary>
	/// Maps each trigger to the key prefix that GetTriggerText extends with _CardText or
	/// _TooltipText. Several triggers share a prefix and therefore show the same text:
	/// OnSpawnNotFromCard uses OnSpawn's, OnAttackingBeforeDamage uses OnAttacking's,
	/// OnPreOwnAbilityActivated uses OnOwnAbilityActivated's, and OnRemoveHatch and both
	/// unit-ability triggers use PostCombat's. An empty prefix means the trigger has no text.
	/// </summary>
	public static readonly Dictionary<Trigger, string> TriggerToLocalizationExpression = new Dictionary<Trigger, string>
	{
		[Trigger.OnDeath] = "Trigger_OnDeath",
		[Trigger.PostCombat] = "Trigger_PostCombat",
		[Trigger.OnSpawn] = "Trigger_OnSpawn",
		[Trigger.OnSpawnNotFromCard] = "Trigger_OnSpawn",
		[Trigger.AfterSpawnEnchant] = "Trigger_AfterSpawnEnchant",
		[Trigger.OnAttacking] = "Trigger_OnAttacking",
		[Trigger.OnHit] = "Trigger_OnHit",
		[Trigger.OnKill] = "Trigger_OnKill_CharacterTriggerData",
		[Trigger.OnAnyHeroDeathOnFloor] = "Trigger_OnAnyHeroDeathOnFloor",
		[Trigger.OnAnyMonsterDeathOnFloor] = "Trigger_OnAnyMonsterDeathOnFloor",
		[Trigger.OnAnyUnitDeathOnFloor] = "Trigger_OnAnyUnitDeathOnFloor",
		[Trigger.OnHeal] = "Trigger_OnHeal",
		[Trigger.OnTeamTurnBegin] = "Trigger_OnTeamTurnBegin",
		[Trigger.PreCombat] = "Trigger_PreCombat",
		[Trigger.PostAscension] = "Trigger_PostAscension",
		[Trigger.PostDescension] = "Trigger_PostDescension",
		[Trigger.PostCombatHealing] = "Trigger_PostCombatCharacterAbility",
		[Trigger.CardSpellPlayed] = "Trigger_CardSpellPlayed",
		[Trigger.CardMonsterPlayed] = "Trigger_CardMonsterPlayed",
		[Trigger.CardCorruptPlayed] = "Trigger_CardCorruptPlayed",
		[Trigger.CardExhausted] = "Trigger_CardExhausted",
		[Trigger.CorruptionAdded] = "Trigger_CorruptionAdded",
		[Trigger.OnArmorAdded] = "Trigger_OnArmorAdded",
		[Trigger.OnFoodSpawn] = "Trigger_OnFoodSpawn",
		[Trigger.EndTurnPreHandDiscard] = "Trigger_EndTurnPreHandDiscard",
		[Trigger.OnFeed] = "Trigger_OnFeed",
		[Trigger.OnEaten] = "Trigger_OnEaten",
		[Trigger.OnTurnBegin] = "Trigger_OnTurnBegin",
		[Trigger.OnUnscaledSpawn] = string.Empty,
		[Trigger.OnHatched] = "Trigger_OnHatched",
		[Trigger.PostAttemptedAscension] = "Trigger_PostAttemptedAscension",
		[Trigger.PostAttemptedDescension] = "Trigger_PostAttemptedDescension",
		[Trigger.OnRemoveHatch] = "Trigger_PostCombat",
		[Trigger.OnOwnAbilityActivated] = "Trigger_OnOwnAbilityActivated",
		[Trigger.OnPreOwnAbilityActivated] = "Trigger_OnOwnAbilityActivated",
		[Trigger.OnSentry] = "Trigger_OnSentry",
		[Trigger.OnUnitAbilityAvailable] = "Trigger_PostCombat",
		[Trigger.OnUnitAbilityUnavailable] = "Trigger_PostCombat",
		[Trigger.OnShift] = "Trigger_OnShift",
		[Trigger.OnEquipmentAdded] = "Trigger_OnEquipmentAdded",
		[Trigger.OnEquipmentRemoved] = "Trigger_OnEquipmentRemoved",
		[Trigger.OnDeathwish] = "Trigger_OnDeathwish",
		[Trigger.OnDeathwishLost] = "Trigger_OnDeathwishLost",
		[Trigger.OnValiant] = string.Empty,
		[Trigger.OnEncounterComplete] = "Trigger_OnEncounterComplete",
		[Trigger.OnPyregelAdded] = "Trigger_OnPyregelAdded",
		[Trigger.OnMoonPhaseShift] = "Trigger_OnMoonPhaseShift",
		[Trigger.OnMoonLit] = "Trigger_OnMoonLit",
		[Trigger.OnMoonShade] = "Trigger_OnMoonShade",
		[Trigger.OnEquipmentAddedToAny] = "Trigger_OnEquipmentAddedToAny",
		[Trigger.OnReanimated] = "Trigger_OnReanimated",
		[Trigger.OnGraftEquipmentAdded] = "Trigger_OnGraftEquipmentAdded",
		[Trigger.OnNewStatusEffectAdded] = string.Empty,
		[Trigger.OnQueuedStatusEffectToAdd] = string.Empty,
		[Trigger.OnMoonlitLost] = string.Empty,
		[Trigger.OnMoonshadeLost] = string.Empty,
		[Trigger.OnTroopAdded] = string.Empty,
		[Trigger.OnTroopRemoved] = string.Empty,
		[Trigger.OnTrainRoomLoop] = "Trigger_OnTrainRoomLoop",
		[Trigger.OnStatusEffectChanged] = string.Empty,
		[Trigger.OnAttackingBeforeDamage] = "Trigger_OnAttacking",
		[Trigger.OnSilence] = string.Empty,
		[Trigger.OnSilenceLost] = string.Empty,
		[Trigger.OnReinforced] = "Trigger_OnReinforced"
	};

	/// <summary>
	/// These triggers are hidden on the character and in tooltips, and notifications treat OnSpawn
	/// as an exception. The list is static, so it is shared by every instance.
	/// </summary>
	private static List<Trigger> TriggersHiddenInUI = new List<Trigger>
	{
		Trigger.OnSpawn,
		Trigger.OnUnscaledSpawn,
		Trigger.PostCombatHealing,
		Trigger.OnDeathwishLost,
		Trigger.OnMoonlitLost,
		Trigger.OnMoonshadeLost
	};

	public bool AllowAdditionalTooltipsWhenVisualIsHidden => allowAdditionalTooltipsWhenVisualIsHidden;

	/// <summary>
	/// Builds a trigger in code with a single effect. Every other serialized field keeps its
	/// default: null keys and required lists, false flags and a zero threshold.
	/// </summary>
	public CharacterTriggerData(Trigger trigger, CardEffectData effect)
	{
		this.trigger = trigger;
		effects = new List<CardEffectData> { effect };
	}

	public Trigger GetTrigger()
	{
		return trigger;
	}

	/// <summary>
	/// Returns the internal list itself behind a read-only interface, not a copy.
	/// </summary>
	public IReadOnlyList<CardEffectData> GetEffects()
	{
		return effects;
	}

	public string GetDescriptionKey()
	{
		return descriptionKey;
	}

	public string GetBonusTriggerKey()
	{
		return additionalTextOnTriggerKey;
	}

	public bool GetShowAdditionalTriggerTextOnSuccessOnly()
	{
		return showAdditionalTriggerTextOnSuccessOnly;
	}

	public bool GetDisplayEffectHintText()
	{
		return displayEffectHintText;
	}

	public bool GetHideVisualAndIgnoreSilence()
	{
		return hideVisualAndIgnoreSilence;
	}

	public bool IsSuppressTriggerNotification()
	{
		return suppressTriggerNotification;
	}

	public string GetKeywordText(bool inBold = false)
	{
		return GetKeywordText(trigger, inBold);
	}

	/// <summary>
	/// Two triggers match when they are the same reference, or when both are non-null with the same
	/// trigger type and the same English description after each fills its parameters from its own
	/// context. Different description keys can therefore match if they localize to identical text.
	/// Both descriptions are localized before the trigger types are compared.
	/// </summary>
	public static bool Matches(CharacterTriggerData a, CharacterTriggerData b)
	{
		if (a == b)
		{
			return true;
		}
		if (a == null || b == null)
		{
			return false;
		}
		string descriptionA = a.GetDescriptionKey().LocalizeEnglish(applyParameters: true, new CardEffectLocalizationContext(a));
		string descriptionB = b.GetDescriptionKey().LocalizeEnglish(applyParameters: true, new CardEffectLocalizationContext(b));
		return a.trigger == b.trigger && descriptionA == descriptionB;
	}

	/// <summary>
	/// Example: OnKill maps to Trigger_OnKill_CharacterTriggerData, so the key localized is
	/// Trigger_OnKill_CharacterTriggerData_CardText.
	/// </summary>
	public static string GetKeywordText(Trigger trigger, bool inBold = false)
	{
		return GetTriggerText(trigger, inBold, "_CardText");
	}

	public string GetTooltipText(bool inBold = false)
	{
		return GetTooltipText(trigger, inBold);
	}

	public static string GetTooltipText(Trigger trigger, bool inBold = false)
	{
		return GetTriggerText(trigger, inBold, "_TooltipText");
	}

	private static string GetTriggerText(Trigger trigger, bool inBold, string keyPostfix)
	{
		// A trigger absent from the table is logged as a gameplay error and yields empty text, so
		// any new Trigger member needs an entry.
		if (!TriggerToLocalizationExpression.TryGetValue(trigger, out var value))
		{
			Log.Error(LogGroups.Gameplay, "Missing localization expression to form localization key for trigger: " + trigger);
			return string.Empty;
		}
		// An entry that is present but empty, as for OnValiant, returns empty text without
		// logging.
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}
		string text = (value + keyPostfix).Localize();
		// Bolding wraps the already localized result in <b> and </b> rich-text tags.
		if (inBold)
		{
			text = "<b>" + text + "</b>";
		}
		return text;
	}

	public static bool ShouldDisplayOnCharacter(Trigger trigger)
	{
		return !TriggersHiddenInUI.Contains(trigger);
	}

	public static bool ShouldDisplayOnCharacterTooltips(Trigger trigger)
	{
		return !TriggersHiddenInUI.Contains(trigger);
	}

	/// <summary>
	/// OnSpawn is in TriggersHiddenInUI yet still shows notifications; every other trigger follows
	/// the hidden list.
	/// </summary>
	public static bool ShouldShowTriggerNotifications(Trigger trigger)
	{
		if (trigger != Trigger.OnSpawn)
		{
			return !TriggersHiddenInUI.Contains(trigger);
		}
		return true;
	}

	/// <summary>
	/// Returns true only for PostCombatHealing.
	/// </summary>
	public static bool IsSpecialAbilityTrigger(Trigger trigger)
	{
		if (trigger != Trigger.PostCombatHealing)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Adds the characters referenced by every effect to the caller's collection; how duplicates
	/// are handled depends on that collection.
	/// </summary>
	public void CollectReferencedCharacters(ICollection<CharacterData> collected)
	{
		foreach (CardEffectData effect in effects)
		{
			effect.CollectReferencedCharacters(collected);
		}
	}

	public string GetDebugName()
	{
		return $"CharacterTriggerData-{trigger}";
	}

	/// <summary>
	/// An out-of-range index returns null instead of throwing.
	/// </summary>
	public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
	{
		if (effectIdx < 0 || effectIdx >= effects.Count)
		{
			return null;
		}
		return effects[effectIdx];
	}

	/// <summary>
	/// This power has effects only, so the trait, card-trigger, character-trigger, room-modifier
	/// and upgrade lookups below return none, and the cost modifier is zero.
	/// </summary>
	public int GetNumTraits()
	{
		return 0;
	}

	public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx)
	{
		return null;
	}

	public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx)
	{
		return null;
	}

	public CharacterTriggerData GetCharacterTriggerData(int triggerIdx)
	{
		return null;
	}

	/// <summary>
	/// Parsing and value lookup both go through the shared CardState helpers, with this trigger
	/// passed as the source.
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

	/// <summary>
	/// Only the integer is returned; the helper's canDisplay flag is discarded.
	/// </summary>
	public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
	{
		bool canDisplay;
		return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out canDisplay);
	}

	public int GetCardPlayedCostStatModifier()
	{
		return 0;
	}

	public IReadOnlyList<CardUpgradeData> GetUpgradeData()
	{
		return null;
	}

	public int GetTriggerAtThreshold()
	{
		return triggerAtThreshold;
	}

	public bool GetTriggerOnce()
	{
		return triggerOnce;
	}

	public bool GetOnlyTriggerIfEquipped()
	{
		return onlyTriggerIfEquipped;
	}

	public List<StatusEffectStackData> GetRequiredStatusEffects()
	{
		return requiredStatusEffects;
	}

	public List<StatusEffectStackData> GetRequiredStatusEffectsForDyingCharacter()
	{
		return requiredStatusEffectsForDyingCharacter;
	}

	public bool GetRemoveOnRelentlessChange()
	{
		return removeOnRelentlessChange;
	}
}
