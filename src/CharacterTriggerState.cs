/*
 * Holds the runtime copy of one character trigger. Setup copies keys and flags from a
 * CharacterTriggerData, builds a CardEffectState for each of its effects and looks up the
 * notification key in the balance data. The display checks combine per-instance flags, per-effect
 * overrides and the static visibility rules on CharacterTriggerData. Together they decide whether
 * the trigger is shown on the character, in tooltips or as a notification. Separate fired-once
 * flags keep preview evaluation apart from real play, and ILocalizationEffectPower queries are
 * answered with the effect states.
 */
using System.Collections.Generic;
using System.Text;

public sealed class CharacterTriggerState : ILocalizationEffectPower
{
	/// <summary>
	/// Every instance shares this builder; GetEffectHintText clears it before use and returns a new
	/// string, so no text carries over between calls.
	/// </summary>
	private static StringBuilder stringBuilder = new StringBuilder();

	private CharacterTriggerData.Trigger trigger;

	private CharacterTriggerData originalTriggerData;

	private string triggerKeywordText;

	private string triggerDescriptionKey;

	private string triggerNotificationKey;

	private string bonusTriggerNotificationKey;

	private bool displayEffectHintText;

	private bool hideVisualAndIgnoreSilence;

	/// <summary>
	/// The real and preview fired-once flags are kept apart, so preview evaluation never changes
	/// the real one.
	/// </summary>
	private bool hasTriggeredOnce;

	private bool previewHasTriggeredOnce;

	private List<CardEffectState> effects = new List<CardEffectState>();

	public string triggerId { get; set; } = string.Empty;

	/// <summary>
	/// This per-instance veto is read only by ShouldDisplayOnCharacter, not by the tooltip check.
	/// </summary>
	public bool canDisplayOnCharacter { get; set; } = true;

	public int tooltipPriority { get; set; }

	/// <summary>
	/// Set from Setup's argument; when true it blocks notifications regardless of the data's own
	/// flags.
	/// </summary>
	public bool isSuppressTriggerNotificationOverride { get; set; }

	public bool isNoCountModifiersAllowed { get; set; }

	public bool IsFromEquipment { get; private set; }

	public IReadOnlyList<CardEffectState> GetEffectStates()
	{
		return effects;
	}

	/// <summary>
	/// Call this once per instance, because SetupEffects appends to the effect list and a second
	/// call would add another copy of every effect. The keyword text is localized here without bold
	/// and cached. With a null saveManager the notification key stays null.
	/// </summary>
	public void Setup(CharacterTriggerData triggerData, Team.Type triggerSourceTeamType, SaveManager saveManager, bool suppressTriggerNotificationOverride = false, bool isFromEquipment = false)
	{
		originalTriggerData = triggerData;
		trigger = triggerData.GetTrigger();
		IsFromEquipment = isFromEquipment;
		SetupEffects(triggerData, triggerSourceTeamType, saveManager);
		triggerKeywordText = triggerData.GetKeywordText();
		triggerDescriptionKey = triggerData.GetDescriptionKey();
		triggerNotificationKey = saveManager?.GetBalanceData().GetStatusEffectsDisplayData().GetNotificationTriggeredKey(trigger);
		bonusTriggerNotificationKey = triggerData.GetBonusTriggerKey();
		displayEffectHintText = triggerData.GetDisplayEffectHintText();
		hideVisualAndIgnoreSilence = triggerData.GetHideVisualAndIgnoreSilence();
		isSuppressTriggerNotificationOverride = suppressTriggerNotificationOverride;
	}

	private void SetupEffects(CharacterTriggerData triggerData, Team.Type effectsSournceTeamType, SaveManager saveManager)
	{
		IReadOnlyList<CardEffectData> effects = triggerData.GetEffects();
		foreach (CardEffectData item in effects)
		{
			CardEffectState cardEffectState = new CardEffectState();
			cardEffectState.Setup(item, effectsSournceTeamType, saveManager);
			this.effects.Add(cardEffectState);
		}
	}

	public CharacterTriggerData GetTriggerData()
	{
		return originalTriggerData;
	}

	public CharacterTriggerData.Trigger GetTrigger()
	{
		return trigger;
	}

	/// <summary>
	/// Starts from a copy of all effects and then appends each trigger-stackable effect again, so
	/// stackable effects appear twice: effects [A, B] with B stackable give [A, B, B].
	/// </summary>
	public List<CardEffectState> GetTriggerStackableEffect()
	{
		List<CardEffectState> list = new List<CardEffectState>(effects);
		for (int i = 0; i < effects.Count; i++)
		{
			if (effects[i].GetCardEffect().IsTriggerStackable)
			{
				list.Add(effects[i]);
			}
		}
		return list;
	}

	/// <summary>
	/// With getStackable true this returns the internal list itself, so changes made by the caller
	/// alter this trigger; with false it returns a filtered copy. The loop runs backward so
	/// RemoveAt does not shift items not yet visited: [A, B, C] with B stackable gives [A, C].
	/// </summary>
	public List<CardEffectState> GetEffects(bool getStackable = true)
	{
		List<CardEffectState> list = effects;
		if (!getStackable)
		{
			list = new List<CardEffectState>(effects);
			for (int num = list.Count - 1; num >= 0; num--)
			{
				if (list[num].GetCardEffect().IsTriggerStackable)
				{
					list.RemoveAt(num);
				}
			}
			return list;
		}
		return list;
	}

	public string GetKeywordText()
	{
		return triggerKeywordText;
	}

	public string GetDescriptionKey()
	{
		return triggerDescriptionKey;
	}

	public string GetNotificationKey()
	{
		return triggerNotificationKey;
	}

	public string GetBonusNotificationKey()
	{
		return bonusTriggerNotificationKey;
	}

	public bool GetDisplayEffectHintText()
	{
		return displayEffectHintText;
	}

	public bool GetHideVisualAndIgnoreSilence()
	{
		return hideVisualAndIgnoreSilence;
	}

	/// <summary>
	/// Writes the same flag that hides the trigger from the character, from tooltips and from
	/// notifications.
	/// </summary>
	public void SetHideTriggerTooltip(bool hide)
	{
		hideVisualAndIgnoreSilence = hide;
	}

	public string GetEffectHintText(CharacterState selfTarget)
	{
		stringBuilder.Clear();
		foreach (CardEffectState effect in effects)
		{
			stringBuilder.Append(effect.GetCardEffect().GetHintText(effect, selfTarget));
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// The checks run in order: the instance veto and the hide flag come first, then an override
	/// effect forces display even for triggers in the hidden list, and only then does the static
	/// rule apply.
	/// </summary>
	public bool ShouldDisplayOnCharacter()
	{
		if (!canDisplayOnCharacter || hideVisualAndIgnoreSilence)
		{
			return false;
		}
		if (TryGetTriggerOverrideEffect() != null)
		{
			return true;
		}
		return CharacterTriggerData.ShouldDisplayOnCharacter(trigger);
	}

	/// <summary>
	/// The disable check runs before the override check, so an effect that disables the tooltip
	/// wins over one that overrides the trigger UI. canDisplayOnCharacter is not consulted here.
	/// </summary>
	public bool ShouldDisplayOnCharacterTooltips()
	{
		if (hideVisualAndIgnoreSilence)
		{
			return false;
		}
		if (ShouldDisableTriggerTooltip())
		{
			return false;
		}
		if (TryGetTriggerOverrideEffect() != null)
		{
			return true;
		}
		return CharacterTriggerData.ShouldDisplayOnCharacterTooltips(trigger);
	}

	/// <summary>
	/// All four conditions must hold: the static notification rule passes, the hide flag is off,
	/// the data's own suppression flag is off, and the per-instance override is off. The data's
	/// flag is read live from the original data rather than copied at Setup.
	/// </summary>
	public bool ShouldShowTriggerNotification()
	{
		if (CharacterTriggerData.ShouldShowTriggerNotifications(trigger) && !GetHideVisualAndIgnoreSilence() && !GetTriggerData().IsSuppressTriggerNotification())
		{
			return !isSuppressTriggerNotificationOverride;
		}
		return false;
	}

	/// <summary>
	/// Returns the first effect, in list order, that overrides the trigger UI, or null if none
	/// does.
	/// </summary>
	public CardEffectState TryGetTriggerOverrideEffect()
	{
		foreach (CardEffectState effect in effects)
		{
			if (effect.GetShouldOverrideTriggerUI())
			{
				return effect;
			}
		}
		return null;
	}

	private bool ShouldDisableTriggerTooltip()
	{
		foreach (CardEffectState effect in effects)
		{
			if (effect.GetShouldDisableTriggerTooltip())
			{
				return true;
			}
		}
		return false;
	}

	public string GetDebugName()
	{
		return $"CharacterTriggerData-{trigger}";
	}

	public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
	{
		ICardEffectDataOrState result = null;
		// Returns null when HasIndex rejects the index.
		if (effects.HasIndex(effectIdx))
		{
			result = effects[effectIdx];
		}
		return result;
	}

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
		// The text is resolved without the upgrade highlight, unlike the data class.
		return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext, suppressHighlight: true);
	}

	public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
	{
		bool canDisplay;
		// The plural amount is the integer alone; canDisplay is dropped.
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

	/// <summary>
	/// The preview argument selects which flag is read, and SetHasTriggeredOnce uses the same
	/// switch, so preview writes never change the real flag.
	/// </summary>
	public bool GetHasTriggeredOnce(bool preview)
	{
		if (!preview)
		{
			return hasTriggeredOnce;
		}
		return previewHasTriggeredOnce;
	}

	public void SetHasTriggeredOnce(bool setHasTriggered, bool preview)
	{
		if (preview)
		{
			previewHasTriggeredOnce = setHasTriggered;
		}
		else
		{
			hasTriggeredOnce = setHasTriggered;
		}
	}
}
