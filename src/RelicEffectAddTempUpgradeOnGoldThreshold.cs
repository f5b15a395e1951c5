/*
 * Gives cards of the target type a temporary upgrade while the player's gold is at or above a
 * threshold, and removes it below that line. Status caches which side of the threshold gold was
 * last on. The start-of-turn step sets it, and TestEffectAdjustGold flips it only when a gold
 * change crosses the line. The adjust-gold apply step then adds or removes the upgrade on monster
 * cards in hand and on monster units on the board. Gold-change handling runs only when the target
 * type is Monster, while drawn cards are checked against the cached status as they arrive. One
 * CardUpgradeState instance is shared by every add and remove.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectAddTempUpgradeOnGoldThreshold : RelicEffectBase, ITurnPhaseStartOfTurnRelicEffect, IRelicEffect, ICardDrawnRelicEffect, IAdjustGoldRelicEffect
{
	/// <summary>
	/// Starts as BelowThreshold, the enum's first value, until the first start of turn sets it from
	/// current gold.
	/// </summary>
	RelicEffectAddTempUpgradeOnGoldThreshold.Status status;

	int goldThreshold;

	SubtypeData targetCharacterSubtype = SubtypeData.None;

	CardType targetCardType;

	CardUpgradeData cardUpgradeData;

	CardUpgradeState cardUpgradeState = new CardUpgradeState();

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Gold Threshold", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),
				new PropDescription("Card Type", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype),
				new PropDescription("Required Subtype", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Temp Upgrade", "", null, false)
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this.goldThreshold = relicEffectData.GetParamInt();
		// The threshold is expected to be above zero.
		Log.Assert(this.goldThreshold > 0, LogGroups.Engine, "[RelicEffectAddTempUpgradeOnGoldThreshold] Expect Gold Threshold value > 0", LogOptions.None, "Initialize", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicEffectAddTempUpgradeOnGoldThreshold.cs", 36);
		this.targetCardType = relicEffectData.GetParamCardType();
		this.targetCharacterSubtype = relicEffectData.GetParamCharacterSubtype();
		this.cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
		if (this.cardUpgradeData != null)
		{
			this.cardUpgradeState.Setup(this.cardUpgradeData, false, false);
		}
	}

	public IEnumerator ApplyEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Gold equal to the threshold counts as above: with a threshold of 50, gold of 49 gives
		// BelowThreshold and 50 gives AboveThreshold.
		this.status = ((coreGameManagers.GetSaveManager().GetGold() < this.goldThreshold) ? RelicEffectAddTempUpgradeOnGoldThreshold.Status.BelowThreshold : RelicEffectAddTempUpgradeOnGoldThreshold.Status.AboveThreshold);
		yield break;
	}

	public IEnumerator ApplyEffectAdjustGold(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Relies on TestEffectAdjustGold having already moved status to the new side before this
		// runs.
		if (this.targetCardType == CardType.Monster)
		{
			yield return this.ApplyEffectAdjustGoldMonsters(relicEffectParams, coreGameManagers);
		}
		yield break;
	}

	public bool TestEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}

	/// <summary>
	/// Returns true only when the upgrade is newly added to a drawn card. Below the threshold it
	/// removes any copy left on the card and returns false.
	/// </summary>
	public bool ApplyEffectOnCardDrawn(CardDrawnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (this.cardUpgradeData == null)
		{
			return false;
		}
		CardState cardState = relicEffectParams.cardState;
		if (cardState.GetCardType() != this.targetCardType)
		{
			return false;
		}
		CardStateModifiers temporaryCardStateModifiers = cardState.GetTemporaryCardStateModifiers();
		if (this.status == RelicEffectAddTempUpgradeOnGoldThreshold.Status.BelowThreshold)
		{
			if (temporaryCardStateModifiers.HasUpgrade(this.cardUpgradeState))
			{
				temporaryCardStateModifiers.RemoveUpgrade(this.cardUpgradeState);
			}
			return false;
		}
		// Cards that already hold the shared state are skipped so it is not added twice.
		if (temporaryCardStateModifiers.HasUpgrade(this.cardUpgradeState))
		{
			return false;
		}
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		CardManager cardManager = coreGameManagers.GetCardManager();
		foreach (CardUpgradeMaskData cardUpgradeMaskData in this.cardUpgradeData.GetFilters())
		{
			if (!cardUpgradeMaskData.FilterCard(cardState, relicManager))
			{
				return false;
			}
		}
		temporaryCardStateModifiers.AddUpgrade(this.cardUpgradeState, null);
		cardState.UpdateCardBodyText(null);
		cardManager.RefreshCardInHand(cardState, true, false, false);
		// The trigger is reported only after every filter has passed and the upgrade was added.
		base.NotifyRelicTriggered(relicManager, null, "", false, 0f);
		return true;
	}

	/// <summary>
	/// Returns true only on a crossing, and updates status itself so the apply step reads the new
	/// side. Example: threshold 100, status Above, gold drops to 80, so status becomes Below and
	/// true is returned. A further drop to 60 then returns false.
	/// </summary>
	public bool TestEffectAdjustGold(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (this.targetCardType == CardType.Monster)
		{
			if (this.status == RelicEffectAddTempUpgradeOnGoldThreshold.Status.BelowThreshold && coreGameManagers.GetSaveManager().GetGold() >= this.goldThreshold)
			{
				this.status = RelicEffectAddTempUpgradeOnGoldThreshold.Status.AboveThreshold;
				return true;
			}
			if (this.status == RelicEffectAddTempUpgradeOnGoldThreshold.Status.AboveThreshold && coreGameManagers.GetSaveManager().GetGold() < this.goldThreshold)
			{
				this.status = RelicEffectAddTempUpgradeOnGoldThreshold.Status.BelowThreshold;
				return true;
			}
		}
		return false;
	}

	private IEnumerator ApplyEffectAdjustGoldMonsters(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		CardManager cardManager = coreGameManagers.GetCardManager();
		// Hand cards gain the upgrade when crossing above and lose it when crossing below, and the
		// relic triggers once per card.
		foreach (CardState cardState in cardManager.GetHand(false))
		{
			if (cardState.GetCardType() == CardType.Monster)
			{
				CardStateModifiers temporaryCardStateModifiers = cardState.GetTemporaryCardStateModifiers();
				if (this.status == RelicEffectAddTempUpgradeOnGoldThreshold.Status.AboveThreshold)
				{
					if (!temporaryCardStateModifiers.HasUpgrade(this.cardUpgradeState))
					{
						temporaryCardStateModifiers.AddUpgrade(this.cardUpgradeState, null);
					}
				}
				else if (temporaryCardStateModifiers.HasUpgrade(this.cardUpgradeState))
				{
					temporaryCardStateModifiers.RemoveUpgrade(this.cardUpgradeState);
				}
				// The text refresh and trigger happen for every monster card in hand, even one
				// whose upgrade already matched the status.
				cardState.UpdateCardBodyText(null);
				cardManager.RefreshCardInHand(cardState, true, false, false);
				base.NotifyRelicTriggered(relicManager, null, "", false, 0f);
			}
		}
		List<CharacterState> combatCharacters;
		using (GenericPools.GetList<CharacterState>(out combatCharacters))
		{
			// Board units are gathered as monsters of the target subtype, skipping dead ones and
			// the pyre. Each unit gets the upgrade applied or removed to match status, and its
			// spawner card text is refreshed.
			TargetHelper.CollectTargetsData collectTargetsData = default(TargetHelper.CollectTargetsData);
			collectTargetsData.targetTeamType = Team.Type.Monsters;
			collectTargetsData.targetMode = TargetMode.Tower;
			collectTargetsData.targetSubtype = this.targetCharacterSubtype;
			collectTargetsData.targetModeHealthFilter = CardEffectData.HealthFilter.Both;
			collectTargetsData.ignorePyre = true;
			collectTargetsData.ignoreDead = true;
			TargetHelper.CollectTargets(collectTargetsData, coreGameManagers, ref combatCharacters);
			foreach (CharacterState characterState in combatCharacters)
			{
				if (this.status == RelicEffectAddTempUpgradeOnGoldThreshold.Status.AboveThreshold)
				{
					yield return characterState.ApplyCardUpgrade(this.cardUpgradeState, false, "", true, false, null, null, null, false);
				}
				else
				{
					yield return characterState.RemoveCardUpgrade(this.cardUpgradeState, "", true, null);
				}
				CardState spawnerCard = characterState.GetSpawnerCard();
				if (spawnerCard != null)
				{
					spawnerCard.UpdateCardBodyText(null);
				}
				base.NotifyRelicTriggered(relicManager, characterState);
			}
		}
		yield break;
	}

	/// <summary>
	/// Records which side of the gold threshold was last seen.
	/// </summary>
	enum Status
	{
		BelowThreshold,
		AboveThreshold
	}
}
