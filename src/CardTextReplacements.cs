/*
 * Turns dotted placeholder paths from card text, such as "effect0.status1.power", into tokens, and
 * later evaluates those tokens into numbers, card names or X-cost text. The integer parser
 * lowercases the path, splits it on dots and records one element per segment, with a type and an
 * index taken from the digits after the key. An evaluator asks the ILocalizationEffectPower for
 * the root object named by element 0. It then steps through the remaining elements with the
 * GetNextTypeFrom* helpers, keyed on the type of the element that produced the current object, and
 * finishes in GetPowerParam or a name lookup. No state is shared between calls apart from the
 * static regexes; modifier-aware values are recomputed on every evaluation from the relic manager,
 * character and card contexts passed in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using UnityEngine;

using LansaLix;
using LansaLix.Logging;


/// <summary>
/// The only fields are constant keys and compiled regexes, so results depend on the arguments, the
/// room manager the X-cost method looks up itself, and the play state checked before logging.
/// </summary>
public static class CardTextReplacements
{
	#region Integer Parameters

	/// <summary>
	/// Prefix keys: a path segment starting with one of these names a sub-object and must carry a
	/// decimal index, as in effect0 or status2; the matching regex below pulls out that index.
	/// </summary>
	private const string STATUS_KEY = "status";
	private const string EFFECT_KEY = "effect";
	private const string TRAIT_KEY = "trait";
	private const string TRIGGER_KEY = "trigger";
	private const string CHARACTER_TRIGGER_KEY = "charactertrigger";
	private const string UPGRADE_KEY = "upgrade";
	private const string ROOM_MODIFIER_KEY = "roommodifier";
	private const string TRIGGER_EFFECT_KEY = "triggereffect";

	/// <summary>
	/// Exact-match keys that end a path: each maps to a ParamSubType in the default branch of the
	/// parser's switch and is stored as a PowerVariant element with index -1. The upgrade-bonus
	/// keys are answered only when the object reached is a CardUpgradeData or CardUpgradeState.
	/// </summary>
	private const string BONUS_DAMAGE_KEY = "bonusdamage";
	private const string BONUS_HP_KEY = "bonushp";
	private const string UNHEALED_BONUS_HP_KEY = "unhealedbonushp";
	private const string COST_REDUCTION_KEY = "costreduction";
	private const string COST_REDUCTION_ABS_KEY = "costreductionabs";
	private const string BONUS_HEAL_KEY = "bonusheal";
	private const string BONUS_SIZE_KEY = "bonussize";
	private const string STATUS_MULTIPLIER_KEY = "statusmultiplier";
	private const string BONUS_EQUIPMENT = "bonusequipment";

	/// <summary>
	/// Power-family keys, also matched exactly. power_unmodified and power_noadders contain an
	/// underscore; segments are split only on dots, so the underscore stays part of the key.
	/// </summary>
	private const string POWER_KEY = "power";
	private const string PYRE_HEALTH_POWER_KEY = "pyrehealthpower";
	private const string PYRE_ATTACK_POWER_KEY = "pyreattackpower";
	private const string SECONDARY_POWER = "secondarypower";
	private const string TERTIARY_POWER = "tertiarypower";
	private const string UNMODIFIED_POWER_KEY = "power_unmodified";
	private const string POWER_NOADDERS_KEY = "power_noadders";
	private const string POWER_ABS_KEY = "powerabs";
	private const string MIN_POWER_KEY = "minpower";
	private const string MAX_POWER_KEY = "maxpower";
	/// <summary>
	/// Name keys take an index like the prefix keys, but the name resolver returns text instead of
	/// a number and never reads that index.
	/// </summary>
	private const string UNBOXED_CARD_NAME = "unboxedcardname";
	private const string EFFECT_CARD_NAME = "effectcardname";

	/// <summary>
	/// Each pattern is anchored at both ends, so the whole segment must be the key followed only by
	/// digits: effect12 gives group 1 = "12", while effect, effect1a and effect-1 do not match.
	/// </summary>
	private static readonly Regex _regexEffectLocalizationParam = new Regex(@"^effect(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexTraitLocalizationParam = new Regex(@"^trait(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexStatusLocalizationParam = new Regex(@"^status(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexTriggerLocalizationParam = new Regex(@"^trigger(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexCharacterTriggerLocalizationParam = new Regex(@"^charactertrigger(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexTriggerEffectLocalizationParam = new Regex(@"^triggereffect(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexUpgradeLocalizationParam = new Regex(@"^upgrade(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexRoomModifierLocalizationParam = new Regex(@"^roommodifier(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexUnboxedCardNameLocalizationParam = new Regex(@"^unboxedcardname(\d+)$", RegexOptions.Singleline);
	private static readonly Regex _regexEffectCardNameLocalizationParam = new Regex(@"^effectcardname(\d+)$", RegexOptions.Singleline);

	/// <summary>
	/// Turns a placeholder path such as "effect0.status1.power" into a TranslationTokenCardText
	/// holding one element per dot-separated segment; traced, that gives [Effect index 0, Status
	/// index 1, PowerVariant index -1 subtype Power]. An unknown exact key returns null. An indexed
	/// key without a valid index also returns null, through GetCardTextReplacementValue_Error,
	/// after a warning while playing. The branch order matters because several keys share prefixes.
	/// </summary>
	public static TranslationToken ParseCardTextReplacementIntegerParam(ILocalizationEffectPower localizationEffectPower, string param)
	{
		// Lowercasing first makes every key match regardless of case, so "Effect0.Status1.Power"
		// parses the same as "effect0.status1.power".
		param = param.ToLowerInvariant();
		// Segments are separated only by dots. An empty param yields one empty segment, which
		// matches no key and reaches the default branch, returning null.
		string[] parameters = param.Split('.');

		if (parameters.Length < 1)
		{
			return null;
		}

		// Some shims in case I fucked up the replacement text in card data
		for (int j = 0; j < parameters.Length; j++)
		{
			// Rewrites the alternate spelling to the power key: the segment "paramint" becomes
			// "power" and then hits the POWER_KEY case below.
			if (parameters[j].StartsWith("paramint"))
			{
				parameters[j] = parameters[j].Replace("paramint", POWER_KEY);
			}
			if (parameters[j].StartsWith("paramInt"))
			{
				parameters[j] = parameters[j].Replace("paramInt", POWER_KEY);
			}
		}

		// Elements are appended in segment order. The resolvers rely on that order, treating
		// element 0 as the root lookup and each later element as a step from the object the
		// previous one produced.
		List<TranslationTokenCardTextElement> elements = new List<TranslationTokenCardTextElement>();

		foreach (string token in parameters)
		{
			// The success flag of ParseElementIndex is not checked here, so a bare "upgrade" is
			// accepted with index -1. The integer resolver later clamps that to 0 with Math.Max,
			// so "upgrade.bonusdamage" reads the first upgrade.
			if (token.StartsWith(UPGRADE_KEY))
			{
				ParseElementIndex(_regexUpgradeLocalizationParam, token, out var index);
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(ROOM_MODIFIER_KEY))
			{
				// A room-modifier segment without a valid index stops the whole parse: the error
				// helper logs while playing and returns null for the token.
				if (!ParseElementIndex(_regexRoomModifierLocalizationParam, token, out var index))
				{
					return GetCardTextReplacementValue_Error<TranslationToken>(localizationEffectPower, "failed to parse key for upgrade", param);
				}
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.RoomModifier, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(STATUS_KEY) && !token.StartsWith(STATUS_MULTIPLIER_KEY))
			{
				if (!ParseElementIndex(_regexStatusLocalizationParam, token, out var index))
				{
					return GetCardTextReplacementValue_Error<TranslationToken>(localizationEffectPower, "failed to parse key for status", param);
				}
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(EFFECT_CARD_NAME))
			{
				// As with upgrade, a missing index is tolerated and stored as -1; the name
				// resolver uses the object reached, not this element's index.
				ParseElementIndex(_regexEffectCardNameLocalizationParam, token, out var index);
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.EffectCardName, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(EFFECT_KEY))
			{
				if (!ParseElementIndex(_regexEffectLocalizationParam, token, out var index))
				{
					return GetCardTextReplacementValue_Error<TranslationToken>(localizationEffectPower, "failed to parse key for effect", param);
				}
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(TRAIT_KEY))
			{
				if (!ParseElementIndex(_regexTraitLocalizationParam, token, out var index))
				{
					return GetCardTextReplacementValue_Error<TranslationToken>(localizationEffectPower, "failed to parse key for trait", param);
				}
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trait, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(CHARACTER_TRIGGER_KEY))
			{
				if (!ParseElementIndex(_regexCharacterTriggerLocalizationParam, token, out var index))
				{
					return GetCardTextReplacementValue_Error<TranslationToken>(localizationEffectPower, "failed to parse key for charactertrigger", param);
				}
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.CharacterTrigger, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(TRIGGER_EFFECT_KEY))
			{
				if (!ParseElementIndex(_regexTriggerEffectLocalizationParam, token, out var index))
				{
					return GetCardTextReplacementValue_Error<TranslationToken>(localizationEffectPower, "failed to parse key for triggereffect", param);
				}
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(TRIGGER_KEY))
			{
				if (!ParseElementIndex(_regexTriggerLocalizationParam, token, out var index))
				{
					return GetCardTextReplacementValue_Error<TranslationToken>(localizationEffectPower, "failed to parse key for trigger", param);
				}
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else if (token.StartsWith(UNBOXED_CARD_NAME))
			{
				ParseElementIndex(_regexUnboxedCardNameLocalizationParam, token, out var index);
				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.UnboxedCardName, index, TranslationTokenCardTextElement.ParamSubType.None));
			}
			else
			{
				// Any segment not claimed above must equal one of the exact keys; the element
				// records only the subtype, with index -1.
				TranslationTokenCardTextElement.ParamSubType paramType;
				switch (token)
				{
					case BONUS_DAMAGE_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.BonusDamage;
						break;

					case BONUS_HP_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.BonusHp;
						break;

					case BONUS_EQUIPMENT:
						paramType = TranslationTokenCardTextElement.ParamSubType.BonusEquipment;
						break;

					case UNHEALED_BONUS_HP_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.UnhealedBonusHP;
						break;

					case COST_REDUCTION_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.CostReduction;
						break;

					case COST_REDUCTION_ABS_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.CostReductionAbs;
						break;

					case BONUS_HEAL_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.BonusHeal;
						break;

					case BONUS_SIZE_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.BonusSize;
						break;

					case POWER_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.Power;
						break;

					case PYRE_HEALTH_POWER_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.PyreHealthPower;
						break;

					case PYRE_ATTACK_POWER_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.PyreAttackPower;
						break;

					case SECONDARY_POWER:
						paramType = TranslationTokenCardTextElement.ParamSubType.SecondaryPower;
						break;

					case TERTIARY_POWER:
						paramType = TranslationTokenCardTextElement.ParamSubType.TertiaryPower;
						break;

					case POWER_ABS_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.PowerAbs;
						break;

					case UNMODIFIED_POWER_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.PowerUnmodified;
						break;

					case MIN_POWER_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.MinPower;
						break;

					case MAX_POWER_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.MaxPower;
						break;

					case POWER_NOADDERS_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.PowerNoAdders;
						break;

					case STATUS_MULTIPLIER_KEY:
						paramType = TranslationTokenCardTextElement.ParamSubType.StatusMultiplier;
						break;

					// An unknown key returns null without the warning that indexed keys produce,
					// and discards the elements already built.
					default:
						return null; // failed to parse
				}

				elements.Add(new TranslationTokenCardTextElement(TranslationTokenCardTextElement.TranlationTokenCardTextElementType.PowerVariant, -1, paramType));
			}
		}
		// A token is built even when a PowerVariant sits in the middle of the path. The integer
		// resolver stops at the first PowerVariant it reaches, so later segments are ignored at
		// evaluation.
		return new TranslationTokenCardText(elements);
	}

	/// <summary>
	/// Matches one segment against a prefix regex and parses the captured digits. elementIndex
	/// stays -1 when the regex does not match. When the digits overflow int, as in
	/// "status99999999999", int.TryParse fails, leaves elementIndex at 0, and the method still
	/// returns false.
	/// </summary>
	private static bool ParseElementIndex(Regex regex, string stringValue, out int elementIndex)
	{
		elementIndex = -1;
		Match match = regex.Match(stringValue);
		if (!match.Success)
		{
			return false;
		}

		if (!int.TryParse(match.Groups[1].Value, out elementIndex))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Resolves a parsed token to display text rather than a number. Only Effect and Trigger roots
	/// are supported. "effect0.effectcardname" fetches effect 0 and returns the localized name of
	/// that effect's card parameter; "effect0.unboxedcardname" returns a bracketed list of boxed
	/// card titles. Returns null for a missing or non-card-text token, an empty element list or a
	/// root lookup that yields null. Returns string.Empty for an unsupported root or a path step
	/// that finds nothing.
	/// </summary>
	public static string GetCardTextReplacementNameValue(ILocalizationEffectPower localizationEffectPower, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, TranslationToken token, CardState cardContext)
	{
		// Walks the path recursively. A name element ends the walk using the current object. Any
		// other element is resolved from the current object by GetNextTypeFromElement, keyed on
		// the type of the element that produced that object, and the walk continues at index + 1.
		// On recursion rootElementObject is always the outer localizationEffectPower.
		string ParseElement(object elementObject, object parentElementObject, ILocalizationEffectPower rootElementObject, TranslationTokenCardTextElement.TranlationTokenCardTextElementType parentElementType, List<TranslationTokenCardTextElement> elements, int index)
		{
			switch (elements[index].ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.UnboxedCardName:
					return ParseUnboxedElement(characterContext, cardContext, elementObject, rootElementObject);
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.EffectCardName:
					// Both the state and data forms of an effect are checked. Any other object, or
					// an effect without a card parameter, gives null.
					if (elementObject is CardEffectState cardEffectState)
					{
						CardData effectCardData = cardEffectState.GetParamCardData();
						if (effectCardData != null)
						{
							return effectCardData.GetNameKey().Localize();
						}
					}
					else if (elementObject is CardEffectData cardEffectData)
					{
						CardData effectCardData = cardEffectData.GetParamCardData();
						if (effectCardData != null)
						{
							return effectCardData.GetNameKey().Localize();
						}
					}
					return null;
			}

			object elementObjectNext = GetNextTypeFromElement(elementObject, parentElementType, elements[index]);
			if (elementObjectNext == null)
			{
				// Unlike the null returns for a bad token, a step that finds nothing yields
				// string.Empty.
				return string.Empty;
			}

			return ParseElement(elementObjectNext, elementObject, localizationEffectPower, elements[index].ElementType, elements, index + 1);
		}

		// The type check and the cast both guard: a token whose type says CardText but is not a
		// TranslationTokenCardText still returns null.
		if (token == null || token.type != TranslationToken.Type.CardText)
		{
			return null;
		}

		TranslationTokenCardText cardTextToken = token as TranslationTokenCardText;
		if (cardTextToken == null)
		{
			return null;
		}

		List<TranslationTokenCardTextElement> elements = cardTextToken.elements;
		if (elements.Count == 0)
		{
			return null;
		}

		// Element 0 is the root lookup on localizationEffectPower; its index selects which effect
		// or trigger, and the walk starts at element 1.
		switch (elements[0].ElementType)
		{
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
				ICardEffectDataOrState cardEffect = localizationEffectPower.GetEffectDataOrState(elements[0].Index);
				if (cardEffect == null)
				{
					return null;
				}
				return ParseElement(cardEffect, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect, elements, 1);

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger:
				ILocalizationEffectPower cardTrigger = localizationEffectPower.GetCardTriggerDataOrState(elements[0].Index);
				if (cardTrigger == null)
				{
					return null;
				}
				return ParseElement(cardTrigger, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger, elements, 1);

			// Other roots, such as status, trait or upgrade, are not resolved to names and give an
			// empty string.
			default:
				return string.Empty;
		}
	}

	/// <summary>
	/// Collects the cards boxed by an unbox effect and formats their titles as "\n(Title A, Title
	/// B)". The cards can come from a jack-in-the-box effect's own list, the character's spawner
	/// card, the root CardState or the card context, depending on what is present. Some branches
	/// return string.Empty when they find no cards. Paths that reach the builder with an empty list
	/// show the localized ExhaustedBoxMessage instead.
	/// </summary>
	private static string ParseUnboxedElement(CharacterState characterContext, CardState cardContext, object elementObject, ILocalizationEffectPower rootElementObject)
	{
		// Starts empty and is either filled by copying or replaced outright by a spawner card's
		// list; afterwards it is only read.
		List<CardState> boxedCards = new List<CardState>();

		CardEffectState effectState = elementObject as CardEffectState;
		// When the effect is a jack-in-the-box unbox, that branch wins over the small box one
		// because it is tested first.
		CardEffectUnboxJackInTheBoxUnitCard cardEffectJackInTheBox = (elementObject as CardEffectState)?.GetCardEffect() as CardEffectUnboxJackInTheBoxUnitCard;
		CardEffectUnboxSmallBoxUnitCard cardEffectUnboxSmallBox = (elementObject as CardEffectState)?.GetCardEffect() as CardEffectUnboxSmallBoxUnitCard;

		if (effectState != null && (cardEffectJackInTheBox != null || cardEffectUnboxSmallBox != null))
		{
			if (cardEffectJackInTheBox != null)
			{
				// Tuples of character data and card state, of which only the card state is kept. A
				// null result, not an empty one, falls back to the character's spawner card.
				var boxedCharacterDatas = cardEffectJackInTheBox.GetBoxedCharacterDatas();
				if (boxedCharacterDatas != null)
				{
					foreach ((CharacterData characterData, CardState cardState) in boxedCharacterDatas)
					{
						boxedCards.Add(cardState);
					}
				}
				else if (characterContext != null)
				{
					// ?? substitutes an empty list, so a null boxed list shows the exhausted
					// message below instead of reaching the loop as null.
					boxedCards = characterContext.GetSpawnerCard().GetCardStateModifiers().BoxedCardStates ?? new List<CardState>();
				}
			}
			else
			{
				// Small box: the character's spawner card is preferred; without a character, the
				// root CardState and then the card context supply the boxed cards.
				if (characterContext != null)
				{
					boxedCards = characterContext.GetSpawnerCard().GetCardStateModifiers().BoxedCardStates ?? new List<CardState>();
				}
				else if (rootElementObject is CardState cardState)
				{
					List<CardState> cardModBoxedCards = cardState.GetCardStateModifiers().BoxedCardStates;
					if (cardModBoxedCards != null)
					{
						foreach (CardState boxedCardState in cardModBoxedCards)
						{
							boxedCards.Add(boxedCardState);
						}
						// Reached only when the root card has a non-null but empty boxed list;
						// then the card context is tried. If the root's list is null, this
						// fallback is skipped and the exhausted message is shown.
						if (boxedCards.Count == 0)
						{
							if (cardContext != null)
							{
								List<CardState> modBoxedCards = cardContext.GetCardStateModifiers().BoxedCardStates;
								if (modBoxedCards != null)
								{
									foreach (CardState boxedCardState in modBoxedCards)
									{
										boxedCards.Add(boxedCardState);
									}
								}
							}
							// Still nothing after both sources, so no text at all.
							if (boxedCards.Count == 0)
							{
								return string.Empty;
							}
						}
					}
				}
				else
				{
					// With neither a character nor a root CardState, only the card context is
					// left; with no card context the result is empty.
					if (cardContext != null)
					{
						// A null list here skips the empty check, so the builder shows the
						// exhausted message; an empty non-null list returns string.Empty.
						List<CardState> cardContextModStates = cardContext.GetCardStateModifiers().BoxedCardStates;
						if (cardContextModStates != null)
						{
							foreach (CardState boxedCardState in cardContextModStates)
							{
								boxedCards.Add(boxedCardState);
							}
							if (boxedCards.Count == 0)
							{
								return string.Empty;
							}
						}
					}
					else
					{
						return string.Empty;
					}
				}
			}
		}
		else if (rootElementObject is CardState cardState)
		{
			List<CardState> boxedCardStates = cardState.GetCardStateModifiers().BoxedCardStates;
			if (boxedCardStates != null)
			{
				foreach (CardState boxedCardState in boxedCardStates)
				{
					boxedCards.Add(boxedCardState);
				}
			}

			if (boxedCards.Count == 0)
			{
				return string.Empty;
			}
		}
		else
		{
			if (elementObject is CardEffectData cardEffectData)
			{
				// uhh we don't have a real context to pull the cards we want so just loop all boxes
				if (characterContext != null)
				{
					// Effect data has no box of its own, so the character's spawner card is used
					// first and the card context second.
					boxedCards = characterContext.GetSpawnerCard().GetCardStateModifiers().BoxedCardStates ?? new List<CardState>();
				}
				else if (cardContext != null)
				{
					List<CardState> cardModBoxedCards = cardContext.GetCardStateModifiers().BoxedCardStates;
					if (cardModBoxedCards != null)
					{
						foreach (CardState boxedCardState in cardModBoxedCards)
						{
							boxedCards.Add(boxedCardState);
						}
					}

				}

				// Data paths that find no cards return empty text rather than the exhausted
				// message.
				if (boxedCards.Count == 0)
				{
					return string.Empty;
				}

			}
		}

		// Any combination not handled above, such as a non-unbox CardEffectState with a root that
		// is not a CardState, arrives here with an empty list and shows the exhausted message.
		StringBuilder sb = new StringBuilder();
		// Example: titles A and B give "\n(A, B)"; no titles give "\n(" followed by the localized
		// ExhaustedBoxMessage and ")".
		sb.Append('\n');
		sb.Append('(');
		if (boxedCards.Count > 0)
		{
			for (int i = 0; i < boxedCards.Count; i++)
			{
				CardState cardState = boxedCards[i];
				sb.Append(cardState.GetTitle());
				// The separator goes between titles only, never after the last one.
				if (i < boxedCards.Count - 1)
				{
					sb.Append(", ");
				}
			}
		}
		else
		{
			sb.Append("ExhaustedBoxMessage".Localize());
		}
		sb.Append(')');
		return sb.ToString();
	}

	/// <summary>
	/// Evaluates a parsed token to a number for card text. Element 0 chooses a root object through
	/// localizationEffectPower; later elements step from object to object until a PowerVariant
	/// element asks GetPowerParam for the number. powerModified reports whether modifiers changed
	/// the value and is false unless a power lookup sets it. Returns null for an invalid token, a
	/// failed root lookup or a name element, and -1 for a path step that finds nothing or an
	/// unsupported root.
	/// </summary>
	public static int? GetCardTextReplacementIntegerValue(ILocalizationEffectPower localizationEffectPower, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, TranslationToken token, CardState cardState, out bool powerModified)
	{
		// Recursive walker. powerModified is passed by ref so the flag set deep in GetPowerParam
		// reaches the caller's out parameter. The walk expects the path to end in a PowerVariant;
		// name elements return null.
		int? ParseElement(object elementObject, object parentElementObject, ILocalizationEffectPower rootElementObject, TranslationTokenCardTextElement.TranlationTokenCardTextElementType parentElementType, List<TranslationTokenCardTextElement> elements, int index, ref bool powerModified)
		{
			switch (elements[index].ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.PowerVariant:
					// The index of the element just before the PowerVariant is passed on so the
					// status lookup can find the same entry in a modified list. For
					// "effect0.status1.power", index is 2 and elements[1].Index = 1 is passed. At
					// index 1 the previous element is the root, so -1 is passed instead, as for
					// "status2.power".
					return GetPowerParam(elements[index].SubType, index > 1 ? elements[index - 1].Index : -1, elementObject, parentElementObject, rootElementObject, cardState, relicManager, saveManager, characterContext, out powerModified);
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.UnboxedCardName:
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.EffectCardName:
					return null;
			}

			// The parent's element type, not the next element's, picks which GetNextTypeFrom*
			// helper runs: after an Effect, a Status element is looked up in that effect's status
			// list.
			object elementObjectNext = GetNextTypeFromElement(elementObject, parentElementType, elements[index]);
			if (elementObjectNext == null)
			{
				// A step that finds nothing yields -1 rather than null.
				return -1;
			}

			return ParseElement(elementObjectNext, elementObject, localizationEffectPower, elements[index].ElementType, elements, index + 1, ref powerModified);
		}

		// Assigned before any early return, as the out parameter requires.
		powerModified = false;

		if (token == null || token.type != TranslationToken.Type.CardText)
		{
			return null;
		}

		TranslationTokenCardText cardTextToken = token as TranslationTokenCardText;
		if (cardTextToken == null)
		{
			return null;
		}

		List<TranslationTokenCardTextElement> elements = cardTextToken.elements;
		if (elements.Count == 0)
		{
			return null;
		}

		switch (elements[0].ElementType)
		{
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
				IReadOnlyList<CardUpgradeData> upgradeDataList = localizationEffectPower.GetUpgradeData();
				// Clamps the -1 stored for a bare "upgrade" segment to 0. An index past the list,
				// including any index into an empty list, returns null.
				int upgradeIndex = Math.Max(elements[0].Index, 0);
				if (upgradeIndex >= upgradeDataList.Count)
				{
					return null;
				}
				return ParseElement(upgradeDataList[upgradeIndex], null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade, elements, 1, ref powerModified);

			// Effect, trait, trigger, character trigger and room modifier roots follow one
			// pattern: ask localizationEffectPower for the indexed object, return null if there is
			// none, and continue the walk at element 1 with that object.
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
				ICardEffectDataOrState cardEffect = localizationEffectPower.GetEffectDataOrState(elements[0].Index);
				if (cardEffect == null)
				{
					return null;
				}
				return ParseElement(cardEffect, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect, elements, 1, ref powerModified);

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trait:
				ICardTraitDataOrState cardTrait = localizationEffectPower.GetCardTraitDataOrState(elements[0].Index);
				if (cardTrait == null)
				{
					return null;
				}
				return ParseElement(cardTrait, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trait, elements, 1, ref powerModified);

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger:
				ILocalizationEffectPower cardTrigger = localizationEffectPower.GetCardTriggerDataOrState(elements[0].Index);
				if (cardTrigger == null)
				{
					return null;
				}
				return ParseElement(cardTrigger, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger, elements, 1, ref powerModified);

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.CharacterTrigger:
				CharacterTriggerData characterTrigger = localizationEffectPower.GetCharacterTriggerData(elements[0].Index);
				if (characterTrigger == null)
				{
					return null;
				}
				return ParseElement(characterTrigger, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.CharacterTrigger, elements, 1, ref powerModified);

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.RoomModifier:
				RoomModifierData roomMod = localizationEffectPower.GetRoomModifierData(elements[0].Index);
				if (roomMod == null)
				{
					return null;
				}
				return ParseElement(roomMod, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.RoomModifier, elements, 1, ref powerModified);

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
				// A trigger effect index is first tried as a card trigger. Only when that yields
				// null are the trigger effect containers consulted, and a root that is neither
				// returns null.
				ILocalizationEffectPower cardTriggerEffect = localizationEffectPower.GetCardTriggerDataOrState(elements[0].Index);
				if (cardTriggerEffect == null)
				{
					if (localizationEffectPower is CardTriggerEffectData cardTriggerEffectData)
					{
						// The helper's result is passed without a null check. A null object ends
						// in -1 either way, because GetPowerParam matches no type and the
						// next-step helpers match no parent.
						return ParseElement(cardTriggerEffectData.GetTriggerEffect(elements[0].Index), null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect, elements, 1, ref powerModified);
					}
					if (localizationEffectPower is CardTriggerEffectState cardTriggerEffectState)
					{
						return ParseElement(cardTriggerEffectState.GetTriggerEffectParams(elements[0].Index), null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect, elements, 1, ref powerModified);
					}
					return null;
				}
				return ParseElement(cardTriggerEffect, null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect, elements, 1, ref powerModified);

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
				// A status root is only valid on containers that hold a status list: room
				// modifiers, upgrades, and trait data or state. For "status2.power" on a room
				// modifier with three statuses, the third status is walked with no parent object,
				// so GetPowerFromStatus falls back to the raw count, doubled when duality applies.
				if (localizationEffectPower is RoomModifierData roomModifierData)
				{
					StatusEffectStackData[] paramStatusEffects = roomModifierData.GetParamStatusEffects();
					if (elements[0].Index < paramStatusEffects.Length)
					{
						return ParseElement(paramStatusEffects[elements[0].Index], null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status, elements, 1, ref powerModified);
					}
					return null;
				}
				if (localizationEffectPower is CardUpgradeData cardUpgradeData)
				{
					List<StatusEffectStackData> paramStatusEffects = cardUpgradeData.GetStatusEffectUpgrades();
					if (elements[0].Index < paramStatusEffects.Count)
					{
						return ParseElement(paramStatusEffects[elements[0].Index], null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status, elements, 1, ref powerModified);
					}
					return null;
				}
				if (localizationEffectPower is CardTraitData cardTraitData)
				{
					StatusEffectStackData[] paramStatusEffects = cardTraitData.GetParamStatusEffects();
					if (elements[0].Index < paramStatusEffects.Length)
					{
						return ParseElement(paramStatusEffects[elements[0].Index], null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status, elements, 1, ref powerModified);
					}
					return null;
				}
				if (localizationEffectPower is CardTraitState cardTraitState)
				{
					StatusEffectStackData[] paramStatusEffects = cardTraitState.GetParamStatusEffects();
					if (elements[0].Index < paramStatusEffects.Length)
					{
						return ParseElement(paramStatusEffects[elements[0].Index], null, localizationEffectPower, TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status, elements, 1, ref powerModified);
					}
					return null;
				}
				// Any other container cannot supply a status, so the result is null.
				return null;

			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.PowerVariant:
				// A path that is only a power key, such as "power", reads straight from the root
				// object, which is both element and root here. No previous index exists, so -1 is
				// passed.
				return GetPowerParam(elements[0].SubType, -1, localizationEffectPower, null, localizationEffectPower, cardState, relicManager, saveManager, characterContext, out powerModified);
			default:
				// Other root types, such as a name element at position 0, give -1.
				return -1;
		}
	}

	/// <summary>
	/// Resolves one step of a path. elementType is the type of the element that produced
	/// parentElementObject and selects the helper; nextElement says which child to fetch and at
	/// which index. Effect and TriggerEffect parents share one helper. Status, PowerVariant and
	/// name parents have no children here and return null, which the walkers turn into -1 or
	/// string.Empty.
	/// </summary>
	private static object GetNextTypeFromElement(object parentElementObject, TranslationTokenCardTextElement.TranlationTokenCardTextElementType elementType, TranslationTokenCardTextElement nextElement)
	{
		switch (elementType)
		{
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
				return GetNextTypeFromUpgrade(parentElementObject, nextElement);
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
				return GetNextTypeFromEffect(parentElementObject, nextElement);
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trait:
				return GetNextTypeFromTrait(parentElementObject, nextElement);
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger:
				return GetNextTypeFromTrigger(parentElementObject, nextElement);
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.CharacterTrigger:
				return GetNextTypeFromCharacterTrigger(parentElementObject, nextElement);
			case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.RoomModifier:
				return GetNextTypeFromRoomModifier(parentElementObject, nextElement);
			default:
				return null;
		}
	}

	/// <summary>
	/// Produces the final number by dispatching first on the runtime type of elementObject, then on
	/// the requested subtype. Upgrades are answered before anything else and without modifiers.
	/// Statuses go to GetPowerFromStatus, which needs the parent object and elementIndex to locate
	/// the modified counterpart. Effects report modification by comparing modified and unmodified
	/// values. Any type or subtype not listed yields -1.
	/// </summary>
	private static int? GetPowerParam(TranslationTokenCardTextElement.ParamSubType subType, int elementIndex, object elementObject, object parentElementObject, ILocalizationEffectPower rootElementObject, CardState cardState, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, out bool powerModified)
	{
		// Reset so that every path which does not set the flag reports the value as unmodified.
		powerModified = false;
		// Don't need to care about modfiers for these
		if (elementObject is CardUpgradeState upgradeState)
		{
			return GetPowerParamForUpgradeState(subType, upgradeState);
		}
		else if (elementObject is CardUpgradeData upgradeData)
		{
			return GetPowerParamForUpgrade(subType, upgradeData);
		}

		if (elementObject is StatusEffectStackData status)
		{
			return GetPowerFromStatus(subType, elementIndex, status, parentElementObject, rootElementObject, relicManager, characterContext, cardState, ref powerModified);
		}

		else if (elementObject is CharacterTriggerState characterTriggerState)
		{
			// The state is reduced to its data, so both forms give the threshold through
			// GetPowerFromCharacterTriggerData.
			CharacterTriggerData triggerData = characterTriggerState.GetTriggerData();
			return GetPowerFromCharacterTriggerData(subType, triggerData);
		}
		else if (elementObject is CharacterTriggerData characterTriggerData)
		{
			return GetPowerFromCharacterTriggerData(subType, characterTriggerData);
		}

		else if (elementObject is CardTraitState cardTraitState)
		{
			switch (subType)
			{
				case TranslationTokenCardTextElement.ParamSubType.Power:
					return cardTraitState.GetParamInt();

				case TranslationTokenCardTextElement.ParamSubType.SecondaryPower:
					return cardTraitState.GetParamInt2();

				case TranslationTokenCardTextElement.ParamSubType.TertiaryPower:
					return cardTraitState.GetParamInt3();

				case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
					return Math.Abs(cardTraitState.GetParamInt());

				// Only a trait named CardTraitScalingAddStatusEffect changes mult; any other trait
				// leaves it at 0 and returns 0. If mult ends without a value, break leaves the
				// switch and the method falls through to its final return -1.
				case TranslationTokenCardTextElement.ParamSubType.StatusMultiplier:
					int? mult = 0;
					ProcessStatusMultiplier(cardTraitState, rootElementObject, ref mult, ref powerModified);
					if (mult.HasValue)
					{
						return mult.Value;
					}
					break;

				default:
					return -1;
			}
		}
		else if (elementObject is CardTraitData cardTraitData)
		{
			switch (subType)
			{
				case TranslationTokenCardTextElement.ParamSubType.Power:
					return cardTraitData.GetParamInt();

				case TranslationTokenCardTextElement.ParamSubType.SecondaryPower:
					return cardTraitData.GetParamInt2();

				case TranslationTokenCardTextElement.ParamSubType.TertiaryPower:
					return cardTraitData.GetParamInt3();

				case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
					return Math.Abs(cardTraitData.GetParamInt());

				case TranslationTokenCardTextElement.ParamSubType.StatusMultiplier:
					int? mult = 0;
					ProcessStatusMultiplier(cardTraitData, rootElementObject, ref mult, ref powerModified);
					if (mult.HasValue)
					{
						return mult.Value;
					}
					break;

				default:
					return -1;
			}
		}
		else if (elementObject is CardEffectState cardEffectState)
		{
			switch (subType)
			{
				case TranslationTokenCardTextElement.ParamSubType.Power:
					// The flag compares the modified value with the unmodified one: unmodified 5
					// and modified 7 return 7 with the flag set, while 5 and 5 return 5 unflagged.
					int EffectState_UnmoddedValue = cardEffectState.GetUnmodifiedParamInt();
					int EffectState_ModdedValue = cardEffectState.GetParamInt();
					powerModified = EffectState_UnmoddedValue != EffectState_ModdedValue;
					return EffectState_ModdedValue;

				case TranslationTokenCardTextElement.ParamSubType.SecondaryPower:
					// Secondary and tertiary values are reported as unmodified.
					powerModified = false;
					return cardEffectState.GetAdditionalParamInt();

				case TranslationTokenCardTextElement.ParamSubType.TertiaryPower:
					powerModified = false;
					return cardEffectState.GetAdditionalParamInt1();

				case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
					int PowerAbs_EffectStateUnmoddedValue = cardEffectState.GetUnmodifiedParamInt();
					int PowerAbs_EffectStateModdedValue = cardEffectState.GetParamInt();
					powerModified = PowerAbs_EffectStateUnmoddedValue != PowerAbs_EffectStateModdedValue;
					return Math.Abs(PowerAbs_EffectStateModdedValue);

				case TranslationTokenCardTextElement.ParamSubType.MinPower:
					int MinPower_EffectStateUnmoddedValue = cardEffectState.GetUnmodifiedParamInt();
					// The flag here compares the modified minimum with GetUnmodifiedParamInt. It
					// is therefore set whenever those two numbers differ, e.g. a minimum of 2
					// against a main value of 5.
					int MinPower_EffectStateModdedValue = cardEffectState.GetParamMinInt();
					powerModified = MinPower_EffectStateUnmoddedValue != MinPower_EffectStateModdedValue;
					return MinPower_EffectStateModdedValue;

				case TranslationTokenCardTextElement.ParamSubType.MaxPower:
					int MaxPower_EffectStateUnmoddedValue = cardEffectState.GetUnmodifiedParamInt();
					int MaxPower_EffectStateModdedValue = cardEffectState.GetParamMaxInt();
					powerModified = MaxPower_EffectStateUnmoddedValue != MaxPower_EffectStateModdedValue;
					return MaxPower_EffectStateModdedValue;

				case TranslationTokenCardTextElement.ParamSubType.PowerUnmodified:
					// Returns the unmodified value without touching the flag, which stays false
					// from the reset above.
					return cardEffectState.GetUnmodifiedParamInt();

				default:
					return -1;
			}
		}
		else if (elementObject is CardEffectData cardEffectData)
		{
			// Mirrors the CardEffectState cases above, reading the same values from the data form.
			switch (subType)
			{
				case TranslationTokenCardTextElement.ParamSubType.Power:
					int EffectData_UnmoddedValue = cardEffectData.GetUnmodifiedParamInt();
					int EffectData_ModdedValue = cardEffectData.GetParamInt();
					powerModified = EffectData_UnmoddedValue != EffectData_ModdedValue;
					return EffectData_ModdedValue;

				case TranslationTokenCardTextElement.ParamSubType.SecondaryPower:
					powerModified = false;
					return cardEffectData.GetAdditionalParamInt();

				case TranslationTokenCardTextElement.ParamSubType.TertiaryPower:
					powerModified = false;
					return cardEffectData.GetAdditionalParamInt1();

				case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
					int PowerAbs_EffectDataUnmoddedValue = cardEffectData.GetUnmodifiedParamInt();
					int PowerAbs_EffectDataModdedValue = cardEffectData.GetParamInt();
					powerModified = PowerAbs_EffectDataUnmoddedValue != PowerAbs_EffectDataModdedValue;
					return Math.Abs(PowerAbs_EffectDataModdedValue);

				case TranslationTokenCardTextElement.ParamSubType.MinPower:
					int MinPower_EffectDataUnmoddedValue = cardEffectData.GetUnmodifiedParamInt();
					int MinPower_EffectDataModdedValue = cardEffectData.GetParamMinInt();
					powerModified = MinPower_EffectDataUnmoddedValue != MinPower_EffectDataModdedValue;
					return MinPower_EffectDataModdedValue;

				case TranslationTokenCardTextElement.ParamSubType.MaxPower:
					int MaxPower_EffectDataUnmoddedValue = cardEffectData.GetUnmodifiedParamInt();
					int MaxPower_EffectDataModdedValue = cardEffectData.GetParamMaxInt();
					powerModified = MaxPower_EffectDataUnmoddedValue != MaxPower_EffectDataModdedValue;
					return MaxPower_EffectDataModdedValue;

				case TranslationTokenCardTextElement.ParamSubType.PowerUnmodified:
					return cardEffectData.GetUnmodifiedParamInt();

				default:
					return -1;
			}
		}
		else if (elementObject is CardTriggerState cardTriggerState)
		{
			// Card triggers expose a single int, read through a getter on the state and directly
			// from the paramInt field on the data.
			switch (subType)
			{
				case TranslationTokenCardTextElement.ParamSubType.Power:
					return cardTriggerState.GetParamInt();

				case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
					return Math.Abs(cardTriggerState.GetParamInt());

				default:
					return -1;
			}
		}
		else if (elementObject is CardTriggerData cardTriggerData)
		{
			switch (subType)
			{
				case TranslationTokenCardTextElement.ParamSubType.Power:
					return cardTriggerData.paramInt;

				case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
					return Math.Abs(cardTriggerData.paramInt);

				default:
					return -1;
			}
		}

		else if (elementObject is IRoomStateModifier roomStateModifier)
		{
			// A room state modifier is reduced to its RoomModifierData, so both forms share
			// GetPowerFromRoomModifierData.
			RoomModifierData roomModifierData = roomStateModifier.GetRoomModifierData();
			return GetPowerFromRoomModifierData(subType, roomModifierData);
		}

		else if (elementObject is RoomModifierData roomModifierData)
		{
			return GetPowerFromRoomModifierData(subType, roomModifierData);
		}

		// Handle case of this coming from a relic effect directly
		else if (elementObject is RelicEffectBase relicEffectBase)
		{
			// Unwrapped to its source data so both relic forms share one lookup; saveManager is
			// needed only for the pyre subtypes.
			RelicEffectData relicEffectData = relicEffectBase.SourceRelicEffectData;
			return GetPowerFromRelicEffectData(subType, relicEffectData, saveManager);
		}
		else if (elementObject is RelicEffectData relicEffectData)
		{
			return GetPowerFromRelicEffectData(subType, relicEffectData, saveManager);
		}

		// Unknown element types, including a null element, end here.
		return -1;
	}

	/// <summary>
	/// Character triggers expose one number, the threshold from GetTriggerAtThreshold. Power
	/// returns it as is and PowerAbs its absolute value, so -3 gives 3; other subtypes give -1.
	/// </summary>
	private static int GetPowerFromCharacterTriggerData(TranslationTokenCardTextElement.ParamSubType subType, CharacterTriggerData triggerData)
	{
		switch (subType)
		{
			case TranslationTokenCardTextElement.ParamSubType.Power:
				return triggerData.GetTriggerAtThreshold();

			case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
				return Math.Abs(triggerData.GetTriggerAtThreshold());

			default:
				return -1;
		}
	}

	/// <summary>
	/// Maps subtypes onto a relic effect's parameters. For the pyre subtypes the second int
	/// parameter is an upgrade ID, not the amount. The save manager's amount for that ID is used,
	/// and when it is zero or negative the equipped pyre heart data is asked instead. Without a
	/// save manager both pyre subtypes return 0.
	/// </summary>
	private static int GetPowerFromRelicEffectData(TranslationTokenCardTextElement.ParamSubType subType, RelicEffectData relicEffectData, SaveManager saveManager)
	{
		switch (subType)
		{
			case TranslationTokenCardTextElement.ParamSubType.Power:
				return relicEffectData.GetParamInt();

			case TranslationTokenCardTextElement.ParamSubType.PyreHealthPower:
				int healthUpgradeStringID = relicEffectData.GetParamInt2();

				if (saveManager != null)
				{
					// Example: a saved amount of 4 is returned directly, while a saved 0 triggers
					// the heart data lookup, whose out value is returned.
					int healthToAdd = saveManager.GetPyreUpgradeHealthAmount(healthUpgradeStringID);
					if (healthToAdd <= 0)
					{
						var heartData = saveManager.GetEquippedPyreCharacterData().GetPyreHeartData();
						heartData.TryGetUpgradeHP(healthUpgradeStringID, out healthToAdd);
					}
					return healthToAdd;
				}
				else
				{
					return 0;
				}

			case TranslationTokenCardTextElement.ParamSubType.PyreAttackPower:
				int attackUpgradeStringID = relicEffectData.GetParamInt2();

				if (saveManager != null)
				{
					int attackToAdd = saveManager.GetPyreUpgradeAttackAmount(attackUpgradeStringID);
					if (attackToAdd <= 0)
					{
						var heartData = saveManager.GetEquippedPyreCharacterData().GetPyreHeartData();
						heartData.TryGetUpgradeAttack(attackUpgradeStringID, out attackToAdd);
					}
					return attackToAdd;
				}
				else
				{
					return 0;
				}

			// Returns the raw second parameter, the same number the pyre cases use as an ID.
			case TranslationTokenCardTextElement.ParamSubType.SecondaryPower:
				return relicEffectData.GetParamInt2();

			case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
				return Math.Abs(relicEffectData.GetParamInt());

			case TranslationTokenCardTextElement.ParamSubType.MinPower:
				return relicEffectData.GetParamMinInt();

			case TranslationTokenCardTextElement.ParamSubType.MaxPower:
				return relicEffectData.GetParamMaxInt();

			default:
				return -1;
		}
	}

	/// <summary>
	/// Room modifiers expose two ints; TertiaryPower and the min and max subtypes are not supported
	/// and return -1.
	/// </summary>
	private static int GetPowerFromRoomModifierData(TranslationTokenCardTextElement.ParamSubType subType, RoomModifierData roomModifierData)
	{
		switch (subType)
		{
			case TranslationTokenCardTextElement.ParamSubType.Power:
				return roomModifierData.GetParamInt();

			case TranslationTokenCardTextElement.ParamSubType.SecondaryPower:
				return roomModifierData.GetParamInt2();

			case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
				return Math.Abs(roomModifierData.GetParamInt());

			default:
				return -1;
		}
	}

	/// <summary>
	/// Computes a status's stack count for card text. When the status came from an effect, an
	/// upgrade or a trait, that parent recomputes its status list with modifiers, and elementIndex
	/// selects the same entry, whose count is returned. powerModified is set when that count
	/// differs from the raw one. Without such a parent the raw count is used, doubled under duality
	/// only for the Power subtype.
	/// </summary>
	private static int GetPowerFromStatus(TranslationTokenCardTextElement.ParamSubType subType, int elementIndex, StatusEffectStackData status, object parentElementObject, ILocalizationEffectPower rootElementObject, RelicManager relicManager, CharacterState characterContext, CardState cardContext, ref bool powerModified)
	{
		// Both tests are required, so containsDuality stays false for a status that duality does
		// not affect, even on a duality card.
		bool containsDuality = CardHasDuality(rootElementObject, characterContext, cardContext) && StatusEffectDualityState.IsStatusEffectedByDuality(status.statusId, null);

		switch (subType)
		{
			// With an effect parent, the modified list supplies the count; without one, the raw
			// count's absolute value is returned, so -2 gives 2.
			case TranslationTokenCardTextElement.ParamSubType.PowerAbs:
				ICardEffectDataOrState powerAbsCardEffect = parentElementObject as ICardEffectDataOrState;
				if (powerAbsCardEffect != null)
				{
					// The same call in the unmodified case below passes false for both trailing
					// flags, which is what separates the two readings.
					var modStatusEffects = powerAbsCardEffect.GetParamStatusEffectStackDataModified(relicManager, characterContext, cardContext, true, containsDuality);
					StatusEffectStackData modStatus = modStatusEffects[elementIndex];
					powerModified = status.count != modStatus.count;
					return modStatus.count;
				}
				else
				{
					return Math.Abs(status.count);
				}

			case TranslationTokenCardTextElement.ParamSubType.Power:
				ICardEffectDataOrState powerCardEffect = parentElementObject as ICardEffectDataOrState;
				if (powerCardEffect != null)
				{
					var modStatusEffects = powerCardEffect.GetParamStatusEffectStackDataModified(relicManager, characterContext, cardContext, true, containsDuality);
					StatusEffectStackData modStatus = modStatusEffects[elementIndex];
					powerModified = status.count != modStatus.count;
					return modStatus.count;
				}
				else
				{
					// Upgrade parent: elementIndex is checked against the upgrade's own status
					// list before the modified list is indexed; an index past the end gives -1.
					CardUpgradeData upgradeData = parentElementObject as CardUpgradeData;
					if (upgradeData != null)
					{
						List<StatusEffectStackData> paramStatusEffects = upgradeData.GetStatusEffectUpgrades();
						if (elementIndex < paramStatusEffects.Count)
						{
							// if from permanent upgrade, we should not double the upgrade it's at base number
							// on pyr it should be at 2
							if (cardContext == null)
							{
								// Without a card context, a root CardState stands in so that the
								// modified lookup still sees the card.
								if (rootElementObject is CardState cardState)
								{
									cardContext = cardState;
								}
							}
							bool paramUpgradeFromPermUpgrade = paramStatusEffects[elementIndex].fromPermanentUpgrade;
							// containsDuality is passed on only for statuses whose
							// fromPermanentUpgrade flag is false.
							var modStatusEffects = upgradeData.GetParamStatusEffectStackDataModified(relicManager, characterContext, cardContext, true, containsDuality && paramUpgradeFromPermUpgrade == false);
							StatusEffectStackData modStatus = modStatusEffects[elementIndex];
							powerModified = status.count != modStatus.count;
							return modStatus.count;
						}
						else
						{
							return -1;
						}
					}

					var cardTraitDataOrState = parentElementObject as ICardTraitDataOrState;
					if (cardTraitDataOrState != null)
					{
						// Trait parents never request duality, whatever containsDuality says.
						var modStatusEffects = cardTraitDataOrState.GetParamStatusEffectStackDataModified(relicManager, characterContext, cardContext, true, false);
						var modStatus = modStatusEffects[elementIndex];
						powerModified = status.count != modStatus.count;
						return modStatus.count;
					}
					else
					{
						// With no parent list to consult, duality doubles the raw count directly:
						// 3 stacks show as 6 with powerModified set, while without duality 3 shows
						// as 3 unflagged.
						int count = status.count;
						if (containsDuality)
						{
							powerModified = true;
							count += status.count;
						}
						return count;
					}
				}

			// Both subtypes read the list with modifiers and duality switched off; without an
			// effect parent the raw count is returned unchanged.
			case TranslationTokenCardTextElement.ParamSubType.PowerNoAdders:
			case TranslationTokenCardTextElement.ParamSubType.PowerUnmodified:
				ICardEffectDataOrState unmodifiedPowerCardEffect = parentElementObject as ICardEffectDataOrState;
				if (unmodifiedPowerCardEffect != null)
				{
					var modStatusEffects = unmodifiedPowerCardEffect.GetParamStatusEffectStackDataModified(relicManager, characterContext, cardContext, false, false);
					StatusEffectStackData modStatus = modStatusEffects[elementIndex];
					powerModified = status.count != modStatus.count;
					return modStatus.count;
				}
				else
				{
					return status.count;
				}

			default:
				// Any other subtype, such as bonusdamage on a status, is logged as an error and
				// gives -1.
				Log.Error(LogGroups.Localization, $"Unhandled power type for Status Effect Data: {subType}");
				return -1;
		}
	}

	/// <summary>
	/// Reports whether duality applies to the text being built. It checks in turn the character
	/// context, the card's equipped character, the card context, the root CardState and, for a root
	/// CardData, its status list; any one hit is enough. The two checks that read a character are
	/// skipped when the root is an OnForge trigger effect state, but the card-level checks still
	/// run.
	/// </summary>
	private static bool CardHasDuality(ILocalizationEffectPower rootElementObject, CharacterState characterContext, CardState cardContext)
	{
		bool isTriggerEffectOnForge = false;

		CardTriggerEffectState cardTriggerEffectState = rootElementObject as CardTriggerEffectState;
		if (cardTriggerEffectState != null && cardTriggerEffectState.GetTrigger() == CardTriggerType.OnForge)
		{
			isTriggerEffectOnForge = true;
		}

		bool containDuality = false;

		if (characterContext != null && !isTriggerEffectOnForge)
		{
			containDuality |= characterContext.HasStatusEffect(StatusEffectTags.STATUS_IDS.DUALITY);
		}

		if (cardContext != null)
		{
			// The equipped character counts only while it exists and is not destroyed, and only
			// with at least one duality stack.
			if (!isTriggerEffectOnForge && cardContext.EquippedCharacter != null && !cardContext.EquippedCharacter.IsDestroyed && cardContext.EquippedCharacter.GetStatusEffectStacks(StatusEffectTags.STATUS_IDS.DUALITY) > 0)
			{
				containDuality = true;
			}

			containDuality |= cardContext.HasDualityStatusEffect();
		}

		CardState cardState = rootElementObject as CardState;
		if (cardState != null)
		{
			containDuality |= cardState.HasDualityStatusEffect();
		}

		CardData cardData = rootElementObject as CardData;
		if (cardData != null)
		{
			// The list comes from LansaLix.GenericPools, and the using block disposes the handle
			// when the scan ends. TryGetStatusEffects fills it, and a false return skips the scan.
			using (LansaLix.GenericPools.GetList<StatusEffectStackData>(out var statuses))
			{
				if (cardData.TryGetStatusEffects(statuses))
				{
					foreach (StatusEffectStackData status in statuses)
					{
						if (status.statusId == StatusEffectTags.STATUS_IDS.DUALITY)
						{
							containDuality = true;
						}
					}
				}
			}
		}

		return containDuality;
	}

	/// <summary>
	/// Reads one upgrade data field per bonus subtype; CostReductionAbs applies Mathf.Abs, so a
	/// reduction of -2 reads as 2. Power-family subtypes are not handled here, so "upgrade0.power"
	/// logs an error and yields -1.
	/// </summary>
	private static int GetPowerParamForUpgrade(TranslationTokenCardTextElement.ParamSubType subType, CardUpgradeData cardUpgradeData)
	{
		switch (subType)
		{
			case TranslationTokenCardTextElement.ParamSubType.BonusDamage:
				return cardUpgradeData.GetBonusDamage();

			case TranslationTokenCardTextElement.ParamSubType.BonusHp:
				return cardUpgradeData.GetBonusHP();

			case TranslationTokenCardTextElement.ParamSubType.UnhealedBonusHP:
				return cardUpgradeData.GetUnhealedBonusHP();

			case TranslationTokenCardTextElement.ParamSubType.CostReduction:
				return cardUpgradeData.GetCostReduction();

			case TranslationTokenCardTextElement.ParamSubType.CostReductionAbs:
				return Mathf.Abs(cardUpgradeData.GetCostReduction());

			case TranslationTokenCardTextElement.ParamSubType.BonusHeal:
				return cardUpgradeData.GetBonusHeal();

			case TranslationTokenCardTextElement.ParamSubType.BonusSize:
				return cardUpgradeData.GetBonusSize();

			case TranslationTokenCardTextElement.ParamSubType.BonusEquipment:
				return cardUpgradeData.GetBonusEquipment();

			default:
				Log.Error(LogGroups.Localization, $"Unhandled power type for Card Upgrade Data: {subType}");
				return -1;
		}
	}

	/// <summary>
	/// Same mapping as GetPowerParamForUpgrade, but through the state's getters, whose names
	/// differ; BonusDamage, for example, reads GetAttackDamage.
	/// </summary>
	private static int GetPowerParamForUpgradeState(TranslationTokenCardTextElement.ParamSubType subType, CardUpgradeState cardUpgradeState)
	{
		switch (subType)
		{
			case TranslationTokenCardTextElement.ParamSubType.BonusDamage:
				return cardUpgradeState.GetAttackDamage();

			case TranslationTokenCardTextElement.ParamSubType.BonusHp:
				return cardUpgradeState.GetAdditionalHP();

			case TranslationTokenCardTextElement.ParamSubType.UnhealedBonusHP:
				return cardUpgradeState.GetAdditionalUnhealedHP();

			case TranslationTokenCardTextElement.ParamSubType.CostReduction:
				return cardUpgradeState.GetCostReduction();

			case TranslationTokenCardTextElement.ParamSubType.CostReductionAbs:
				return Mathf.Abs(cardUpgradeState.GetCostReduction());

			case TranslationTokenCardTextElement.ParamSubType.BonusHeal:
				return cardUpgradeState.GetAdditionalHeal();

			case TranslationTokenCardTextElement.ParamSubType.BonusSize:
				return cardUpgradeState.GetAdditionalSize();

			case TranslationTokenCardTextElement.ParamSubType.BonusEquipment:
				return cardUpgradeState.GetAdditionalEquipmentLimit();

			default:
				Log.Error(LogGroups.Localization, $"Unhandled power type for Card Upgrade Data: {subType}");
				return -1;
		}
	}

	/// <summary>
	/// Children of a trait: a status by index, or the trait's single upgrade parameter, for which
	/// the index is ignored. Data and state behave the same, and any other parent or element type
	/// gives null.
	/// </summary>
	private static object GetNextTypeFromTrait(object parentElementObject, TranslationTokenCardTextElement nextElement)
	{
		if (parentElementObject is CardTraitData cardTraitData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					StatusEffectStackData[] cardTraitStatus = cardTraitData.GetParamStatusEffects();
					// Status indexes reaching here are never negative, because a status segment
					// without digits aborts parsing; only the upper bound needs checking.
					if (nextElement.Index < cardTraitStatus.Length)
					{
						return cardTraitStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return cardTraitData.GetCardUpgradeDataParam();
			}
		}
		else if (parentElementObject is CardTraitState cardTraitState)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					StatusEffectStackData[] cardTraitStatus = cardTraitState.GetParamStatusEffects();
					if (nextElement.Index < cardTraitStatus.Length)
					{
						return cardTraitStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return cardTraitState.GetCardUpgradeDataParam();
			}
		}
		return null;
	}

	/// <summary>
	/// Children of effects and of the objects that share the effect step. Card effects yield a
	/// status by index or their upgrade parameter, trigger effects yield an effect or a nested
	/// trigger effect, and card triggers yield only their upgrade. Relic effects yield a status, an
	/// upgrade, card effect data or character trigger data. Any other pairing gives null.
	/// </summary>
	private static object GetNextTypeFromEffect(object parentElementObject, TranslationTokenCardTextElement nextElement)
	{
		if (parentElementObject is CardEffectState cardEffectState)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					StatusEffectStackData[] cardEffectStatus = cardEffectState.GetParamStatusEffectStackData();
					if (nextElement.Index < cardEffectStatus.Length)
					{
						return cardEffectStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return cardEffectState.GetParamCardUpgradeData();
			}
		}
		else if (parentElementObject is CardEffectData cardEffectData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					StatusEffectStackData[] cardEffectStatus = cardEffectData.GetParamStatusEffectStackData();
					if (nextElement.Index < cardEffectStatus.Length)
					{
						return cardEffectStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return cardEffectData.GetParamCardUpgradeData();
			}
		}

		else if (parentElementObject is CardTriggerEffectState cardTriggerEffectState)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					// The bounds of this index are left to GetEffectDataOrState.
					return cardTriggerEffectState.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
					// Only the upper end is checked, which is enough because trigger effect
					// indexes are parsed as non-negative.
					List<CardTriggerState> paramTriggerEffects = cardTriggerEffectState.GetTriggerEffectParams();
					if (nextElement.Index < paramTriggerEffects.Count)
					{
						return paramTriggerEffects[nextElement.Index];
					}
					return null;
			}
		}
		else if (parentElementObject is CardTriggerEffectData cardTriggerEffectData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return cardTriggerEffectData.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
					return cardTriggerEffectData.GetTriggerEffect(nextElement.Index);
			}
		}
		else if (parentElementObject is CardTriggerState cardTriggerState)
		{
			if (nextElement.ElementType == TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade)
			{
				return cardTriggerState.GetParamUpgrade();
			}
		}
		else if (parentElementObject is CardTriggerData cardTriggerData)
		{
			if (nextElement.ElementType == TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade)
			{
				return cardTriggerData.paramUpgrade;
			}
		}

		// RelicEffectData shares similar interface types with card effect for param examples
		else if (parentElementObject is RelicEffectBase relicEffectBase)
		{
			// The relic effect base is unwrapped and then handled the same way as the
			// RelicEffectData branch below.
			RelicEffectData relicEffectData = relicEffectBase.SourceRelicEffectData;
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					StatusEffectStackData[] relicEffectStatus = relicEffectData.GetParamStatusEffectStackData();
					if (nextElement.Index < relicEffectStatus.Length)
					{
						return relicEffectStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return relicEffectData.GetParamCardUpgradeData();

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					List<CardEffectData> relicEffectDataParamCardEffectData = relicEffectData.GetParamCardEffectData();
					if (nextElement.Index < relicEffectDataParamCardEffectData.Count)
					{
						return relicEffectDataParamCardEffectData[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger:
					// A Trigger element here yields CharacterTriggerData. The next step, keyed on
					// Trigger, goes through GetNextTypeFromTrigger, which has a
					// CharacterTriggerData case.
					List<CharacterTriggerData> paramCardTriggerData = relicEffectData.GetTriggers();
					if (nextElement.Index < paramCardTriggerData.Count)
					{
						return paramCardTriggerData[nextElement.Index];
					}
					return null;
			}
		}
		else if (parentElementObject is RelicEffectData relicEffectData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					StatusEffectStackData[] relicEffectStatus = relicEffectData.GetParamStatusEffectStackData();
					if (nextElement.Index < relicEffectStatus.Length)
					{
						return relicEffectStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return relicEffectData.GetParamCardUpgradeData();

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					List<CardEffectData> relicEffectDataParamCardEffectData = relicEffectData.GetParamCardEffectData();
					if (nextElement.Index < relicEffectDataParamCardEffectData.Count)
					{
						return relicEffectDataParamCardEffectData[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger:
					List<CharacterTriggerData> paramCardTriggerData = relicEffectData.GetTriggers();
					if (nextElement.Index < paramCardTriggerData.Count)
					{
						return paramCardTriggerData[nextElement.Index];
					}
					return null;
			}
		}

		return null;
	}

	/// <summary>
	/// Children of an upgrade. The state returns entries from its upgrade lists by index, with
	/// TriggerEffect and CharacterTrigger both reading the card trigger upgrades. The data
	/// delegates each element type to its own indexed getter. The state has no Effect case, so an
	/// Effect step under an upgrade state yields null.
	/// </summary>
	private static object GetNextTypeFromUpgrade(object parentElementObject, TranslationTokenCardTextElement nextElement)
	{
		if (parentElementObject is CardUpgradeState cardUpgradeState)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.CharacterTrigger:
					var cardUpgradeTriggers = cardUpgradeState.GetCardTriggerUpgrades();
					if (nextElement.Index < cardUpgradeTriggers.Count)
					{
						return cardUpgradeTriggers[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					var cardUpgradeStatus = cardUpgradeState.GetStatusEffectUpgrades();
					if (nextElement.Index < cardUpgradeStatus.Count)
					{
						return cardUpgradeStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trait:
					var cardUpgradeTraits = cardUpgradeState.GetTraitDataUpgrades();
					if (nextElement.Index < cardUpgradeTraits.Count)
					{
						return cardUpgradeTraits[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger:
					var cardUpgradeTriggerDatas = cardUpgradeState.GetTriggerUpgrades();
					if (nextElement.Index < cardUpgradeTriggerDatas.Count)
					{
						return cardUpgradeTriggerDatas[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.RoomModifier:
					var roomModifierTriggerDatas = cardUpgradeState.GetRoomModifierUpgrades();
					if (nextElement.Index < roomModifierTriggerDatas.Count)
					{
						return roomModifierTriggerDatas[nextElement.Index];
					}
					return null;

			}
		}
		else if (parentElementObject is CardUpgradeData cardUpgradeData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return cardUpgradeData.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
					return cardUpgradeData.GetCardTriggerDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					var cardUpgradeStatus = cardUpgradeData.GetStatusEffectUpgrades();
					if (nextElement.Index < cardUpgradeStatus.Count)
					{
						return cardUpgradeStatus[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trait:
					return cardUpgradeData.GetCardTraitDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Trigger:
					return cardUpgradeData.GetCardTriggerDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.CharacterTrigger:
					return cardUpgradeData.GetCharacterTriggerData(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.RoomModifier:
					return cardUpgradeData.GetRoomModifierData(nextElement.Index);
			}
		}
		return null;
	}

	/// <summary>
	/// Children of a trigger: an effect by index, a nested trigger effect, or the trigger's upgrade
	/// with the index ignored. Character triggers, as data or state, offer only Effect and Upgrade.
	/// </summary>
	private static object GetNextTypeFromTrigger(object parentElementObject, TranslationTokenCardTextElement nextElement)
	{
		if (parentElementObject is CardTriggerEffectState cardTriggerEffectState)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return cardTriggerEffectState.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
					List<CardTriggerState> paramTriggerEffects = cardTriggerEffectState.GetTriggerEffectParams();
					if (nextElement.Index < paramTriggerEffects.Count)
					{
						return paramTriggerEffects[nextElement.Index];
					}
					return null;

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return cardTriggerEffectState.GetUpgradeData();
			}
		}
		else if (parentElementObject is CardTriggerEffectData cardTriggerEffectData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return cardTriggerEffectData.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.TriggerEffect:
					return cardTriggerEffectData.GetTriggerEffect(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return cardTriggerEffectData.GetUpgradeData();
			}
		}
		else if (parentElementObject is CharacterTriggerState characterTriggerState)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return characterTriggerState.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return characterTriggerState.GetUpgradeData();
			}
		}
		else if (parentElementObject is CharacterTriggerData characterTriggerData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return characterTriggerData.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return characterTriggerData.GetUpgradeData();
			}
		}
		return null;
	}

	/// <summary>
	/// Room modifier children: an effect, a status by index, or the first upgrade. For Upgrade the
	/// index is ignored, so "roommodifier0.upgrade3" reads the same upgrade as
	/// "roommodifier0.upgrade0", and an empty list gives null.
	/// </summary>
	private static object GetNextTypeFromRoomModifier(object parentElementObject, TranslationTokenCardTextElement nextElement)
	{
		if (parentElementObject is RoomModifierData roomModifierData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return roomModifierData.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status:
					StatusEffectStackData[] status = roomModifierData.GetParamStatusEffects();
					if (nextElement.Index < status.Length)
					{
						return status[nextElement.Index];
					}
					return null;
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					IReadOnlyList<CardUpgradeData> upgradeDatas = roomModifierData.GetUpgradeData();
					if (upgradeDatas.Count > 0)
					{
						return upgradeDatas[0];
					}
					return null;
			}
		}

		return null;
	}

	/// <summary>
	/// Character trigger children: an effect by index or the trigger's upgrade. The data form
	/// returns null for other element types right away, and the state form falls through to the
	/// same null.
	/// </summary>
	private static object GetNextTypeFromCharacterTrigger(object parentElementObject, TranslationTokenCardTextElement nextElement)
	{
		if (parentElementObject is CharacterTriggerData characterTriggerData)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return characterTriggerData.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return characterTriggerData.GetUpgradeData();
			}
			return null;
		}

		if (parentElementObject is CharacterTriggerState characterTriggerState)
		{
			switch (nextElement.ElementType)
			{
				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect:
					return characterTriggerState.GetEffectDataOrState(nextElement.Index);

				case TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Upgrade:
					return characterTriggerState.GetUpgradeData();
			}
		}

		return null;
	}

	/// <summary>
	/// Computes the statusmultiplier value for a trait. Only a trait whose state name is
	/// "CardTraitScalingAddStatusEffect" changes power. The value starts from the trait's int
	/// parameter and is multiplied, for each trait on the card, by the modified stacks that trait
	/// gives one stack of the trait's first status. Example: parameter 2 with traits giving 3 and 1
	/// yields 2 × 3 × 1 = 6, and powerModified becomes true. With no matching name, power stays as
	/// passed in.
	/// </summary>
	private static void ProcessStatusMultiplier(ICardTraitDataOrState cardTrait, ILocalizationEffectPower cardData, ref int? power, ref bool powerModified)
	{
		if (cardTrait.GetTraitStateName() == "CardTraitScalingAddStatusEffect")
		{
			power = cardTrait.GetParamInt();
			var oldPower = power.Value;

			var statusEffect = cardTrait.GetParamStatusEffects()[0].Copy();
			if (cardTrait.GetParamStatusEffects().Length != 0)
			{
				for (int i = 0; i < cardData.GetNumTraits(); ++i)
				{
					var checkTrait = cardData.GetCardTraitDataOrState(i);

					// The count is reset to 1 before each trait, so every trait is asked about a
					// single stack.
					statusEffect.count = 1;
					// Null entries are skipped and leave power unchanged.
					if (checkTrait != null)
					{
						power *= checkTrait.GetModifiedStatusEffectStacks(statusEffect);
					}
				}
			}
			// The flag is set when the product differs from the starting parameter or when power
			// has no value.
			powerModified = (oldPower != power.GetValueOrDefault() || !power.HasValue);
		}
	}

	/// <summary>
	/// Parses a string placeholder. Only the single segment "x", matched case-insensitively, yields
	/// a token; any other text, including a dotted path, returns null.
	/// </summary>
	public static TranslationToken ParseCardTextReplacementStringParam(string param)
	{
		param = param.ToLowerInvariant();
		string[] parameters = param.Split('.');

		if (parameters.Length == 1)
		{
			if (parameters[0] == "x")
			{
				return new TranslationTokenCardTextReplacementString(TranslationTokenCardTextReplacementString.ParamType.X);
			}
		}

		return null;
	}


	/// <summary>
	/// Builds the X-cost icon text by summing the play-cost modifiers of the relic manager, the
	/// current room manager and the card. A non-zero total is shown signed, in green brackets after
	/// the icon; zero shows the bare icon. Example: relic +1, room -2 and card 0 sum to -1, giving
	/// "&lt;color=#00FF00&gt;(&lt;sprite name="Xcost"&gt;-1)&lt;/color&gt;", while a total of 2
	/// shows "+2". A token of another type, or null cardData, gives an empty string.
	/// </summary>
	public static string GetCardTextReplacementStringValue(ILocalizationEffectPower cardData, RelicManager relicManager, TranslationToken token, out bool textModified, CardState cardContext = null)
	{
		textModified = false;

		if (token.type != TranslationToken.Type.CardTextReplacementString)
		{
			return "";
		}

		if (((TranslationTokenCardTextReplacementString)token).paramType == TranslationTokenCardTextReplacementString.ParamType.X)
		{
			if (cardData != null)
			{
				// inside of run, so we probably have a room manager,  which has our playcost mod - so get it for localizations and play it - we do this because info about GetXcostPlayModifier is private, and not destroyed when it should be for playcost updates
				int playcostmod = 0;
				if (relicManager != null)
				{
					playcostmod += relicManager.GetCardPlayedCostStatModifier();
				}

				RoomManager roomManager = null;
				// Looked up through AllGameManagers on each call; when no room manager is found,
				// the room term is left out of the sum.
				roomManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetRoomManager();
				if (roomManager != null)
				{
					playcostmod += roomManager.GetRoomStateCardPlayedCostStatModifier(cardData);
				}

				playcostmod += cardData.GetCardPlayedCostStatModifier();
				if (playcostmod != 0)
				{
					// Positive totals get an explicit plus sign; negative ones already carry their
					// minus from the default format.
					string playcostnum = string.Format("+{0}", playcostmod);
					if (playcostmod < 0)
					{
						playcostnum = string.Format("{0}", playcostmod);
					}
					return "<color=#00FF00>" + "(<sprite name=\"Xcost\">" + playcostnum + ")" + "</color>";
				}
				else
				{
					return "<sprite name=\"Xcost\">";
				}
			}
		}
		return "";
	}

	/// <summary>
	/// Shared failure path for the parser. It logs a warning naming the card, the message and the
	/// raw param, but only while the application is playing, and returns default(T), which is null
	/// for TranslationToken.
	/// </summary>
	private static T GetCardTextReplacementValue_Error<T>(ILocalizationEffectPower cardData, string msg, string param)
	{
		if (Application.isPlaying)
		{
			Log.Warning(LogGroups.Localization, cardData.GetDebugName() + ": " + msg + ": \"" + param + "\"", LogOptions.None);
		}

		return default(T);
	}

	#endregion Integer Parameters
}
