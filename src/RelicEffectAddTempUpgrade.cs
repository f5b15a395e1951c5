/*
 * Applies a configured temporary card upgrade from two entry points: to cards when card-state
 * modifiers are applied, and to cardless units of the source team as they enter play. Both paths
 * need every filter of the upgrade data to accept the target, and each builds a fresh
 * CardUpgradeState per application. GetStatusEffects exposes the upgrade's status-effect upgrades,
 * while GetTooltip supplies no text.
 */
using System.Collections;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectAddTempUpgrade : RelicEffectBase, ICardModifierRelicEffect, IRelicEffect, IStatusEffectRelicEffect
{
	Team.Type _sourceTeam;

	CardUpgradeData _cardUpgradeData;

	bool _applyToCardlessSpawns;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Source Team", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Temp Upgrade", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Apply to Cardless Spawns", "", null, false)
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this._sourceTeam = relicEffectData.GetParamSourceTeam();
		this._cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
		this._applyToCardlessSpawns = relicEffectData.GetParamBool();
	}

	/// <summary>
	/// Returns false with no change when no upgrade is set, the source team lacks Monsters, or any
	/// filter rejects the card. Otherwise the card gets the temporary upgrade and its text is
	/// rebuilt, and its hand view is refreshed only when a card manager is passed.
	/// </summary>
	public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
	{
		bool result = false;
		if (this._cardUpgradeData != null && this._sourceTeam.HasFlag(Team.Type.Monsters))
		{
			foreach (CardUpgradeMaskData cardUpgradeMaskData in this._cardUpgradeData.GetFilters())
			{
				if (!cardUpgradeMaskData.FilterCard(cardState, relicManager))
				{
					return false;
				}
			}
			CardUpgradeState cardUpgradeState = new CardUpgradeState();
			cardUpgradeState.Setup(this._cardUpgradeData, false, false);
			cardState.ApplyTemporaryUpgrade(cardUpgradeState, saveManager, null);
			cardState.UpdateCardBodyText(null);
			cardManager?.RefreshCardInHand(cardState, true, false, false);
			result = true;
		}
		return result;
	}

	public override IEnumerator OnCharacterAdded(CharacterState characterState, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		// Only cardless, non-clone characters on the source team are handled; every other
		// character falls through unchanged.
		if (this._cardUpgradeData != null && this._sourceTeam.HasFlag(characterState.GetTeamType()) && characterState.HasStatusEffect("cardless") && !characterState.GetIsClone())
		{
			// The cardless path runs only when the bool parameter is set.
			if (!this._applyToCardlessSpawns)
			{
				yield break;
			}
			foreach (CardUpgradeMaskData cardUpgradeMaskData in this._cardUpgradeData.GetFilters())
			{
				// Both the spawning card and the character itself must pass every filter.
				if (!cardUpgradeMaskData.FilterCard(fromCard, relicManager) || !cardUpgradeMaskData.FilterCharacter(characterState, relicManager))
				{
					yield break;
				}
			}
			// For a unique upgrade, a spawning card that already carries it in its permanent or
			// temporary modifiers blocks a second application.
			if (this._cardUpgradeData.IsUnique() && fromCard != null && (fromCard.GetCardStateModifiers().HasUpgrade(this._cardUpgradeData.GetID()) || fromCard.GetTemporaryCardStateModifiers().HasUpgrade(this._cardUpgradeData.GetID())))
			{
				yield break;
			}
			CardUpgradeState cardUpgradeState = new CardUpgradeState();
			cardUpgradeState.Setup(this._cardUpgradeData, false, false);
			yield return characterState.ApplyCardUpgrade(cardUpgradeState, false, "", true, false, null, null, null, false);
		}
		yield break;
	}

	public bool GetTooltip(out string title, out string body)
	{
		title = string.Empty;
		body = string.Empty;
		return false;
	}

	public StatusEffectStackData[] GetStatusEffects()
	{
		// Returns null rather than an empty array when no upgrade data is configured.
		if (this._cardUpgradeData != null)
		{
			return this._cardUpgradeData.GetStatusEffectUpgrades().ToArray();
		}
		return null;
	}
}
