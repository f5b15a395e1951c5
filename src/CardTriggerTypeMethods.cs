/*
 * Extension methods that turn a CardTriggerType into localized card text and tooltip text, and
 * that map card triggers to and from character triggers. Both text methods build their keys from
 * the shared TriggerToLocalizationExpression table by appending a suffix. When a trigger is absent
 * from the table, they log an error and fall back to the enum name. The two mapping methods are
 * inverses over the same seven pairs and return null for anything else.
 */
using System.Collections.Generic;
using System.Text;
using LansaLix.Logging;


	public static class CardTriggerTypeMethods {
		/// <summary>
		/// One builder is shared by every GetLocalizedName call and is cleared at the start of each
		/// call.
		/// </summary>
		static StringBuilder stringBuilder = new StringBuilder(64);

		/// <summary>
		/// OnUnplayedNegative and OnUnplayedPositive share one expression, so both produce the same
		/// keyword text and tooltip.
		/// </summary>
		static readonly Dictionary<CardTriggerType, string> TriggerToLocalizationExpression = new Dictionary<CardTriggerType, string>() {
			{ CardTriggerType.OnCast, "Trigger_OnCast" },
			{ CardTriggerType.OnKill, "Trigger_OnKill_CardTriggerType" },
			{ CardTriggerType.OnDiscard, "Trigger_OnDiscard" },
			{ CardTriggerType.OnMonsterDeath, "Trigger_OnMonsterDeath" },
			{ CardTriggerType.OnAnyMonsterDeathOnFloor, "Trigger_OnAnyMonsterDeathOnFloor" },
			{ CardTriggerType.OnAnyHeroDeathOnFloor, "Trigger_OnAnyHeroDeathOnFloor" },
			{ CardTriggerType.OnHealed, "Trigger_OnHealed" },
			{ CardTriggerType.OnPlayerDamageTaken, "Trigger_OnPlayerDamageTaken" },
			{ CardTriggerType.OnAnyUnitDeathOnFloor, "Trigger_OnAnyUnitDeathOnFloor" },
			{ CardTriggerType.OnTreasure, "Trigger_OnTreasure" },
			{ CardTriggerType.OnUnplayedNegative, "Trigger_OnUnplayed" },
			{ CardTriggerType.OnFeed, "Trigger_OnFeed" },
			{ CardTriggerType.OnExhausted, "Trigger_OnExhausted" },
			{ CardTriggerType.OnUnplayedPositive, "Trigger_OnUnplayed" },
			{ CardTriggerType.OnForge, "Trigger_OnForge" },
		};

		/// <summary>
		/// For OnCast the key is "Trigger_OnCast_CardText"; with inBold set, the localized result
		/// is wrapped in &lt;b&gt; and &lt;/b&gt;.
		/// </summary>
		public static void GetLocalizedName(this CardTriggerType cardTriggerType, out string localizedName, bool inBold=false) {
			if(!TriggerToLocalizationExpression.ContainsKey(cardTriggerType)) {
				Log.Error(LogGroups.Gameplay,"Missing localizaiton expression to form localization key for card trigger: " + cardTriggerType.ToString());
				// The output is the unlocalized enum name, so callers still get a non-empty
				// string.
				localizedName = cardTriggerType.ToString();
				return;
			}


			stringBuilder.Clear();

			if(inBold) {
				stringBuilder.Append("<b>");
			}

			stringBuilder.Append((TriggerToLocalizationExpression[cardTriggerType] + "_CardText").Localize());

			if(inBold) {
				stringBuilder.Append("</b>");
			}


			localizedName = stringBuilder.ToString();
		}

		public static void GetLocalizedTooltipText(this CardTriggerType cardTriggerType, out string localizedText) {
			if(!TriggerToLocalizationExpression.ContainsKey(cardTriggerType)) {
				Log.Error(LogGroups.Gameplay, "Missing localizaiton expression to form localization key for card trigger: " + cardTriggerType.ToString());
				localizedText = cardTriggerType.ToString();
				return;
			}

			// For OnKill the key becomes "Trigger_OnKill_CardTriggerType_TooltipText".
			localizedText = (TriggerToLocalizationExpression[cardTriggerType] + "_TooltipText").Localize();
		}
		
		public static bool HasAssociatedCharacterTrigger(this CardTriggerType cardTrigger) {
			return cardTrigger.GetAssociatedCharacterTrigger().HasValue;
		}

		/// <summary>
		/// The names differ in two pairs: OnHealed maps to OnHeal and OnMonsterDeath maps to
		/// OnDeath, while the other five keep the same name.
		/// </summary>
		public static CharacterTriggerData.Trigger? GetAssociatedCharacterTrigger(this CardTriggerType cardTrigger) {
			switch(cardTrigger) {
				case CardTriggerType.OnAnyHeroDeathOnFloor:	return CharacterTriggerData.Trigger.OnAnyHeroDeathOnFloor;
				case CardTriggerType.OnAnyMonsterDeathOnFloor:	return CharacterTriggerData.Trigger.OnAnyMonsterDeathOnFloor;
				case CardTriggerType.OnAnyUnitDeathOnFloor:	return CharacterTriggerData.Trigger.OnAnyUnitDeathOnFloor;
				case CardTriggerType.OnFeed:	return CharacterTriggerData.Trigger.OnFeed;
				case CardTriggerType.OnHealed:	return CharacterTriggerData.Trigger.OnHeal;
				case CardTriggerType.OnKill:	return CharacterTriggerData.Trigger.OnKill;
				case CardTriggerType.OnMonsterDeath:	return CharacterTriggerData.Trigger.OnDeath;
			}
			return null;
		}
		/// <summary>
		/// Inverse of GetAssociatedCharacterTrigger; a new pair must be added to both switches for
		/// round trips to hold.
		/// </summary>
		public static CardTriggerType? GetAssociatedCardTrigger(this CharacterTriggerData.Trigger charTrigger) {
			switch(charTrigger) {
				case CharacterTriggerData.Trigger.OnAnyHeroDeathOnFloor:	return CardTriggerType.OnAnyHeroDeathOnFloor;
				case CharacterTriggerData.Trigger.OnAnyMonsterDeathOnFloor:	return CardTriggerType.OnAnyMonsterDeathOnFloor;
				case CharacterTriggerData.Trigger.OnAnyUnitDeathOnFloor:	return CardTriggerType.OnAnyUnitDeathOnFloor;
				case CharacterTriggerData.Trigger.OnFeed:	return CardTriggerType.OnFeed;
				case CharacterTriggerData.Trigger.OnHeal:	return CardTriggerType.OnHealed;
				case CharacterTriggerData.Trigger.OnKill:	return CardTriggerType.OnKill;
				case CharacterTriggerData.Trigger.OnDeath:	return CardTriggerType.OnMonsterDeath;
			}
			return null;
		}
	}
