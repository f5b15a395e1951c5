using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix.Logging;
using LansaLix.Loading;
using TMPro;
using I2.Loc;
using LansaLix.Analytics;
using LansaLix;
using System;
using UnityEngine.AddressableAssets;

public sealed partial class SaveManager : MonoBehaviour, IProvider, IClient {

	#region Remove/Upgrade Cards from Deck

	/// <summary>
	/// Removes cards from deck.
	/// </summary>
	public void RemoveRandomCardsFromDeck(int count, RngId rngId, bool excludeChampion = true)
	{
		if (count > 0)
		{
			List<CardState> currentCardsInDeck = ActiveSaveData.GetDeckState();
			// Cards are picked from a copy of the deck list, so removing them from the deck does
			// not disturb this iteration.
			List<CardState> cardPool = new List<CardState>(currentCardsInDeck.Count);

			foreach (CardState deckCard in currentCardsInDeck)
			{
				if (excludeChampion && deckCard.IsChampionCard())
				{
					continue;
				}
				cardPool.Add(deckCard);
			}

			if (cardPool.Count > 0)
			{
				// The count is capped at the pool size, so asking for more cards than are eligible
				// simply removes every eligible card.
				count = Mathf.Min(count, cardPool.Count);
				for (int i = 0; i < count; ++i)
				{
					// The range excludes the pool count, and the pool shrinks after every pick, so
					// the index always stays valid. Each card is picked at most once.
					int index = RandomManager.Range(0, cardPool.Count, rngId);
					CardState selectedCard = cardPool[index];
					Log.Info(LogGroups.Gameplay, "Removing random card " + selectedCard.GetAssetName() + " from deck");
					RemoveCardFromDeck(selectedCard);
					cardPool.Remove(selectedCard);
				}
			}
		}
	}

	/// <summary>
	/// Removes all cards from deck.
	/// </summary>
	public void RemoveAllCardsFromDeck()
	{
		// This clears the deck without sending deck-change notifications, unlike
		// RemoveCardsFromDeck.
		ActiveSaveData.GetDeckState().Clear();
		cardManager?.ClearCards();
	}

	/// <summary>
	/// Adds upgrades to cards from the deck.
	/// </summary>
	public void AddUpgradeToRandomCards(int count, CardUpgradeData upgradeData, CardType cardType, RngId rngId)
	{
		if (count > 0)
		{
			var upgradeState = new CardUpgradeState();
			upgradeState.Setup(upgradeData);

			// The merged mask is a Unity object that must be destroyed on every path. The
			// try/finally ensures this even if an upgrade throws.
			CardUpgradeMaskData filterMask = CardUpgradeMaskData.MergeFilters(upgradeState.GetFilters());
			try
			{
				List<CardState> currentCardsInDeck = ActiveSaveData.GetDeckState();
				List<CardState> cardPool = new List<CardState>(currentCardsInDeck.Count);
				foreach (CardState deckCard in currentCardsInDeck)
				{
					if (deckCard.IsChampionCard())
					{
						continue;
					}

					// CardType.Invalid means the card type is not used as a filter.
					if (cardType != CardType.Invalid && deckCard.GetCardType() != cardType)
					{
						continue;
					}

					if (filterMask.FilterCard(deckCard, relicManager))
					{
						cardPool.Add(deckCard);
					}
				}

				if (cardPool.Count > 0)
				{
					count = Mathf.Min(count, cardPool.Count);
					for (int i = 0; i < count; ++i)
					{
						int index = RandomManager.Range(0, cardPool.Count, rngId);
						CardState selectedCard = cardPool[index];
						selectedCard.ApplyPermanentUpgrade(upgradeState, this);
						cardPool.Remove(selectedCard);
					}
				}
			}
			finally
			{
				Destroy(filterMask);
			}
		}
	}

	/// <summary>
	/// Adds upgrade to cards matching the provided pool from the deck
	/// </summary>
	public void AddUpgradeToMatchingCards(CardUpgradeData upgradeData, CardPool cardPool)
	{
		var upgradeState = new CardUpgradeState();
		upgradeState.Setup(upgradeData);

		CardUpgradeMaskData filterMask = CardUpgradeMaskData.MergeFilters(upgradeState.GetFilters());
		try
		{
			List<CardState> currentCardsInDeck = ActiveSaveData.GetDeckState();
			int displayIndex = 0;
			for (int i = 0; i < currentCardsInDeck.Count; ++i)
			{
				CardState deckCard = currentCardsInDeck[i];
				if (deckCard.IsChampionCard())
				{
					continue;
				}

				if (!filterMask.FilterCard(deckCard, relicManager))
				{
					continue;
				}

				if (!cardPool.Contains(deckCard.GetCardDataID()))
				{
					continue;
				}

				// Every matching card is upgraded, but only the first one is applied without the
				// VFX flag.
				bool showVFX = (displayIndex != 0);		// do not show the VFX for the first card
				deckCard.ApplyPermanentUpgrade(upgradeState, this, showVFX);
				displayIndex++;
			}
		}
		finally
		{
			Destroy(filterMask);
		}
	}

	public CardState GetCardStateFromDeck(CardData cardData)
	{
		foreach (CardState cardState in GetDeckState())
		{
			if (cardState.GetCardDataID() == cardData.GetID())
			{
				return cardState;
			}
		}

		return null;
	}

	public RelicState GetRelicStateFromCollection(RelicData relicData)
	{
		foreach (RelicState relicState in GetCollectedRelics())
		{
			if (relicState.GetRelicDataID() == relicData.GetID())
			{
				return relicState;
			}
		}

		return null;
	}

	#endregion Remove/Upgrade Cards from Deck

	#region Deck Listeners

	/// <summary>
	/// Removes the cards from deck.
	/// </summary>
	public void RemoveCardsFromDeck()
	{
		ActiveSaveData.GetDeckState().Clear();

		// Listeners receive the list after it has been cleared, together with the visible count.
		deckNotifications.ForEach(rn => rn.DeckChangedNotification(ActiveSaveData.GetDeckState(), GetVisibleDeckCount()));
	}

	public void AddDeckNotifications(IDeckNotifications notifications)
	{
		deckNotifications.Add(notifications);
	}

	public void RemoveDeckNotifications(IDeckNotifications notifications)
	{
		// Removing a listener that was never added trips the assert, and List.Remove then returns
		// false with no effect.
		Log.Assert(deckNotifications.Contains(notifications));
		deckNotifications.Remove(notifications);
	}

	#endregion

	#region Relics

	/// <summary>
	/// Adds the relic.
	/// </summary>
	/// <param name="relicData">The relic.</param>
	public void AddRelic(RelicData relicData)
	{
		var relicState = new RelicState();
		relicState.Setup(relicData, mutableRules);
		ActiveSaveData.AddBlessing(relicState);

		// Currently this is being used to add the relic to the Cabinet, so mark it as discovered
		metagameSaveData.MarkRelicDiscovered(relicData);
		// The mutable-rules setup must happen before the dispatch so that listeners see the full
		// relic.
		RelicManager.RelicAdded.Dispatch(GetCollectedRelics(), relicState, Team.Type.Monsters, true);

		pyreAttackChangedSignal.Dispatch(GetDisplayedPyreAttack(), GetDisplayedPyreNumAttacks());
	}

	public void AddEnhancer(RelicData enhancerData)
	{
		var relicState = new RelicState();
		relicState.Setup(enhancerData, mutableRules);
		relicManager.ApplyRelicAcquiredRelicEffect(relicState);
	}

	/// <summary>
	/// Removes the relic.
	/// </summary>
	/// <param name="relicState">The relic.</param>
	public void RemoveRelic(RelicState relicState)
	{
		// Destroying this particular relic is recorded in the run save before its effects are
		// removed.
		if (relicState.GetRelicDataID() == GrosMichelRelicID)
		{
			ActiveSaveData.SetHasDestroyedGrosMichelRelic();
		}

		// The removal effects run while the relic is still in the collection, and only then is it
		// taken out of the blessings. The dispatch passes null because the state no longer belongs
		// to the run.
		relicManager.ApplyRelicRemovedRelicEffect(relicState);
		RemoveMutator(relicState);
		ActiveSaveData.RemoveBlessing(relicState);

		RelicManager.RelicAdded.Dispatch(GetCollectedRelics(), null, Team.Type.Monsters, false);	// Send null for the state because we're removing it
	}

	public void RemoveAllRelics()
	{
		foreach (RelicState relicState in GetCollectedRelics())
		{
			// Only the balance mutations are undone here. Unlike RemoveRelic, no per-relic removal
			// effect is applied.
			RemoveMutator(relicState);
		}

		ActiveSaveData.ClearBlessings();
		RelicManager.RelicAdded.Dispatch(GetCollectedRelics(), null, Team.Type.Monsters, false);    // Send null for the state because we're removing it
	}

	#endregion

	#region Soul

	public void AddSoul(RelicData soulData)
	{
		var soulState = new SoulState();
		soulState.Setup(soulData, mutableRules);

		Log.Info(LogGroups.Gameplay, "[Soul] Added " + soulData.GetName() + " to selected list");
		ActiveSaveData.AddSoul(soulState);
	}

	public void RemoveSoul(SoulState soulState)
	{
		Log.Info(LogGroups.Gameplay, "[Soul] Removed " + soulState.GetName() + " from selected list");
		ActiveSaveData.RemoveSoul(soulState);
	}

	public void LoadSoulsFromStartingConditions(StartingConditions startingConditions)
	{
		// The raw IDs are stored before the lookups happen. An ID that SoulData does not recognize
		// is kept in the save but is skipped by AddSoulsById.
		ActiveSaveData?.SetInitialSouls(startingConditions.Souls);
		AddSoulsById(startingConditions.Souls);
	}

	public void AddSoulsById(List<string> soulIds)
	{
		if (soulIds.IsNullOrEmpty())
		{
			return;
		}

		foreach (string soulId in soulIds)
		{
			SoulData soulData = allGameData.FindSoulData(soulId);
			if (soulData != null)
			{
				AddSoul(soulData);
			}
		}
	}

	public IReadOnlyList<SoulState> GetSelectedSouls()
	{
		if (ActiveSaveData == null)
		{
			return new List<SoulState>(0);
		}

		return ActiveSaveData.GetSouls();
	}

	public int GetSelectedSoulCount()
	{
		return ActiveSaveData?.GetSouls().Count ?? 0;
	}

	public bool GetIsSoulSelected(SoulData soulData, bool checkHigherTiers = false)
	{
		foreach (SoulState soulState in GetSelectedSouls())
		{
			// Example: if we check higher tiers, then if we have selected level 1 and the given soulData is level 3 (a higher tier) then return true
			for (SoulData currentSoulData = soulData; currentSoulData != null && !currentSoulData.IsHidden; currentSoulData = checkHigherTiers ? currentSoulData.GetNextTier() : null)
			{
				if (soulState.GetRelicDataID() == currentSoulData.GetID())
				{
					return true;
				}
			}
		}

		return false;
	}

	public bool GetIsSoulSelected(SoulState soulState, bool checkHigherTiers = false)
	{
		return GetIsSoulSelected(soulState.GetSoulData(), checkHigherTiers);
	}

	public bool TryGetSelectedSoulState(SoulData soulData, out SoulState soulState)
	{
		if (soulData != null)
		{
			foreach (SoulState currentSoulState in GetSelectedSouls())
			{
				if (currentSoulState.GetRelicDataID() == soulData.GetID())
				{
					soulState = currentSoulState;
					return true;
				}
			}
		}
		soulState = null;
		return false;
	}

	public bool TryGetSelectedSoulState(string soulStateId, out SoulState soulState)
	{
		foreach (SoulState currentSoulState in GetSelectedSouls())
		{
			if (currentSoulState.GetRelicDataID() == soulStateId)
			{
				soulState = currentSoulState;
				return true;
			}
		}
		soulState = null;
		return false;
	}

	#endregion

	#region Relic Mutations

	public IReadOnlyList<RelicState> GetCollectedRelics()
	{
		if (ActiveSaveData == null)
		{
			return new List<RelicState>(0);
		}

		return ActiveSaveData.GetBlessings();
	}

	public bool GetHasRelic(RelicData relicData)
	{
		foreach (RelicState relicState in GetCollectedRelics())
		{
			if (relicState.GetRelicDataID() == relicData.GetID())
			{
				return true;
			}
		}

		return false;
	}

	public bool GetHasMutator(MutatorData mutatorData)
	{
		if (ActiveSaveData == null)
		{
			return false;
		}

		return ActiveSaveData.GetMutatorIDs().Contains(mutatorData.GetID());
	}

	public bool IsRelicReserved(string relicID)
	{
		return ActiveSaveData.IsRelicReserved(relicID);
	}

	public int GetRelicCount(string relicID)
	{
		int count = 0;
		foreach(RelicState relicState in GetCollectedRelics())
		{
			if (relicState.GetAssetName().Equals(relicID))
			{
				count++;
			}
		}

		return count;
	}

    public int GetBalatroGrosMichelCombatRoundCount()
    {
        return ActiveSaveData.BalatroGrosMichelCombatRoundCount;
    }

    public void IncrementBalatroGrosMichaelCombatRoundCount()
    {
        ActiveSaveData.IncrementBalatroGrosMichelCombatRoundCount();
    }

    #endregion

    #region Covenants

    public void SetAscensionLevel(int ascensionLevel)
	{
		// Region runs return before any covenant is added and before the ascension level is
		// stored.
		if (IsRegionRun)    // For, currently, region runs, covenants are set up by the region data
			return;

		var covenantList = new List<CovenantState>();
		foreach (var covenantData in allGameData.GetAllCovenantsForLevel(ascensionLevel, false))
		{
			var covenant = new CovenantState(covenantData, mutableRules);
			covenantList.Add(covenant);
		}
		if (IsFtueRun)
		{
			var ftueCovenant = GetBalanceData().GetFtueCovenant();
			if(ftueCovenant != null)
			{
				covenantList.Add(new CovenantState(ftueCovenant, mutableRules));
			}
		}
		// The covenants are stored before the ascension level is set and before anything is
		// dispatched, so listeners can already read them from the save.
		ActiveSaveData.AddCovenants(covenantList);

		ActiveSaveData.SetAscensionLevel(ascensionLevel);

		// Notify
		List<RelicState> allRelics = covenantList.Cast<RelicState>().ToList();
		
		foreach (var covenant in covenantList)
		{
			// Each covenant is dispatched with only this call's covenant list, not with the
			// covenants already held by the save.
			RelicManager.RelicAdded.Dispatch(allRelics, covenant, Team.Type.Monsters, false);
		}
	}

	public void SetSpChallenge(string challengeId)
	{
		SetSpChallenge(allGameData.FindSpChallengeData(challengeId));
	}

	/// <summary>
	/// Sets the Sp Challenge on the SaveManager from the SpChallengeData.
	/// </summary>
	public void SetSpChallenge(SpChallengeData spChallengeData)
	{
		if (spChallengeData != null)
		{
			ActiveSaveData.SetSpChallengeId(spChallengeData.GetID());

			List<MutatorState> mutators = new List<MutatorState>();
			foreach (MutatorData mutatorData in spChallengeData.GetMutators())
			{
				mutators.Add(new MutatorState(mutatorData, mutableRules));
			}
			AddMutators(mutators);
		}
	}

	public void SetupRelicWithMutableRules(RelicState relicState, RelicData relicData)
	{
		relicState.Setup(relicData, mutableRules);
	}

	private CharacterData GetRandomPyreHeartCharacterData()
	{
		return GetBalanceData().GetPyreHeartCharacterDatas()
			.Where(pyreHeart => metagameSaveData.HasUnlockedPyreHeart(pyreHeart.GetID()))
			.RandomElement(RngId.NonDeterministic);
	}

	/// <summary>
	/// Sets the active save pyre character.
	/// </summary>
	/// <param name="pyreHeartCharacterId">The pyre heart character identifier.</param>
	/// <param name="loading">If the game is loading from a save file</param>
	public void SetActiveSavePyreCharacter(string pyreHeartCharacterId, string randomId, bool loading = false)
	{
		// Get whatever pyre they intended to be
		CharacterData pyreHeartCharacterData = GetPyreCharacterDataFromId(pyreHeartCharacterId);
		if (pyreHeartCharacterData == null)
		{
			// A null or unknown ID falls back to a random unlocked pyre heart. This roll is
			// non-deterministic, so it does not consume the run's seeded RNG.
			pyreHeartCharacterData = GetRandomPyreHeartCharacterData();
		}

		// The intended ID is saved before any override is applied, so the choice survives if the
		// overriding mutator is later gone.
		ActiveSaveData.SetPyreCharacterId(pyreHeartCharacterData.GetID(), randomId);

		// But, if there's an override, use that data instead
		// (Note: The SaveData will still save the override CharacterId so that if we disable DLC the override isn't taken away, similar to tribes)
		CharacterData pyreHeartOverrideData;
		if (TryGetPyreHeartCharacterDataOverride(out pyreHeartOverrideData))
		{
			ActiveSaveData.SetPyreOverrideCharacterId(pyreHeartOverrideData.GetID());
			pyreHeartCharacterData = pyreHeartOverrideData;
		}

		// When loading, the saved HP and max HP are kept. Starting HP is only applied to a new
		// run.
		if (!loading)
		{
			// The max has to be set before SetTowerHP, because SetTowerHP clamps to the current
			// max.
			ActiveSaveData.SetMaxTowerHP(pyreHeartCharacterData.GetPyreHeartData().GetStartingHP());
			SetTowerHP(pyreHeartCharacterData.GetPyreHeartData().GetStartingHP());
		}

		ActiveSaveData.SetPyreArtifactState(new PyreArtifactState(pyreHeartCharacterData.GetPyreHeartData().GetPyreArtifact(), mutableRules));

		// Update character data itself
		ActiveSaveData.SetPyreCharacterData(pyreHeartCharacterData);

		if (!string.IsNullOrEmpty(randomId))
		{
			// The attack value may have changed from using a new pyre than the one we originally started with on the FTUE screen
			pyreAttackChangedSignal.Dispatch(GetDisplayedPyreAttack(), GetDisplayedPyreNumAttacks());
		}
	}


	/// <summary>
	/// Checks all mutators for a bird parent override effects, and counts all matches it finds.
	/// Don't expect this to actually be used with multiple mutator overriding bird parent effects but it is technically supported.
	/// </summary>
	/// <param name="value"></param>
	/// <returns>True if EXACTLY ONE bird parent override is present</returns>
	private bool TryGetPyreHeartCharacterDataOverride(out CharacterData value)
	{
		int numFound = 0;

		value = null;
		foreach(MutatorState mutatorState in ActiveSaveData.GetMutators())
		{
			IEnumerable<RelicEffectOverridePyreHeart> overrideEffects = mutatorState.GetEffectsOfType<RelicEffectOverridePyreHeart>();
			foreach (RelicEffectOverridePyreHeart overridePyreHeartEffect in overrideEffects)
			{
				// The out value is overwritten on every match. When two or more effects match, the
				// last one found is kept, but the method still returns false.
				if (overridePyreHeartEffect.TryGetCharacterData(out value))
				{
					numFound++;
				}
			}
		}

		if (numFound > 1)
		{
			Log.Error(LogGroups.Gameplay, "More than one effect set up to override pyre heart");
		}

		return (numFound == 1);
	}

	public IReadOnlyList<CovenantState> GetCovenantsForSpawnPattern()
	{
		IReadOnlyList<CovenantState> covenants = GetCovenants();
		// The list is copied so the relic manager can append to it without changing the save's own
		// covenant list.
		List<CovenantState> additionalCovenantsForSpawnPattern = new List<CovenantState>(covenants.Count + 1);
		additionalCovenantsForSpawnPattern.AddRange(covenants);
		relicManager.GetAdditionalSpawnPatternCovenants(additionalCovenantsForSpawnPattern);
		return additionalCovenantsForSpawnPattern;
	}

	public IReadOnlyList<CovenantState> GetCovenants()
	{
		if (ActiveSaveData == null)
		{
			return new List<CovenantState>(0);
		}

		return ActiveSaveData.GetCovenants();
	}

	public int GetAscensionLevel()
	{
		return ActiveSaveData?.GetAscensionLevel() ?? 0;
	}

	public bool HasUnlockedFirstCovenant()
	{
		return metagameSaveData.GetMaxAscensionLevel(false) > 0;
	}

	public bool GetSpecialCharacterEnabled(SpecialCharacterType specialCharacterType)
	{
		if (specialCharacterType == SpecialCharacterType.TreasureAndTraitorCharacters)
		{
			return true;
		}

		foreach (CovenantState covenantState in GetCovenants())
		{
			IEnumerable<RelicEffectEnableSpecialCharacters> specialCharacterEffects = covenantState.GetEffectsOfType<RelicEffectEnableSpecialCharacters>();
			foreach (RelicEffectEnableSpecialCharacters specialCharacterEffect in specialCharacterEffects)
			{
				if (specialCharacterEffect.SpecialCharacterType == specialCharacterType)
				{
					return true;
				}
			}
		}

		return false;
	}

	public int GetCovenantCount()
	{
		return GetCovenants().Count;
	}

	#endregion

	#region Mutators

	/// <summary>
	/// Adds a mutator to the current run.
	/// </summary>
	public void AddMutator(MutatorData mutatorData)
	{
		MutatorState mutatorState = new MutatorState(mutatorData, mutableRules);
		List<MutatorState> mutators = new List<MutatorState>();
		mutators.Add(mutatorState);
		AddMutators(mutators);
	}

	public void AddMutators(List<MutatorState> mutatorStates)
	{
		ActiveSaveData.AddMutators(mutatorStates);

		// Notify
		List<RelicState> allRelics = ActiveSaveData.GetMutators().Cast<RelicState>().ToList();

		foreach (MutatorState state in mutatorStates)
		{
			RelicManager.RelicAdded.Dispatch(allRelics, state, Team.Type.Monsters, false);
		}
	}

	/// <summary>
	/// Adds a mutator to the current run.
	/// </summary>
	public void AddMutatorsById(List<string> mutatorIds)
	{
		if (mutatorIds.IsNullOrEmpty())
		{
			return;
		}
		
		List<MutatorState> mutators = new List<MutatorState>();
		foreach (string mutatorId in mutatorIds)
		{
			// An unknown ID is not skipped here, unlike AddSoulsById.
			mutators.Add(new MutatorState(allGameData.FindMutatorData(mutatorId), mutableRules));
		}
		AddMutators(mutators);
	}

	public void RemoveMutator(RelicState mutator)
	{
		foreach (IBalanceEditingRelicEffect effect in mutator.GetEffectsOfType<IBalanceEditingRelicEffect>())
		{
			mutableRules.RemoveMutation(effect);
		}
	}

	public IReadOnlyList<MutatorState> GetMutators()
	{
		if (ActiveSaveData == null)
		{
			return new List<MutatorState>(0);
		}

		return ActiveSaveData.GetMutators();
	}

	public bool ShowGooglyEyes()
	{
		PreferencesManager preferencesManager = GetPreferencesManager();
		return (preferencesManager != null ? preferencesManager.GooglyEyesEnabled : false);
	}

	/// <summary>
	/// Gets the number of mutators.
	/// </summary>
	/// <returns>The number of mutators.</returns>
	public int GetMutatorCount()
	{
		return GetMutators().Count;
	}

	public int GetMaxMutatorCount()
	{
		return GetBalanceData().GetMaxMutatorCount();
	}

	public void SetRunDLCs(List<DLC> dlcList)
	{
		ActiveSaveData.SetEnabledDlcs(dlcList);
	}

	public RelicModifiedRules GetRelicModifiedRules()
	{
		return ActiveSaveData.GetRelicModifiedRules();
	}

	#endregion

	#region Class Selection on ScreenRunSettings

	/// <summary>
	/// Returns the string ID of the last selected pyre heart, whether it was 'random', or 
	/// if was from last run and is in the metagame data. If class is null or 'random' it
	/// will return null so that ClassSelection can do its work.
	/// </summary>
	/// <returns></returns>
	public string GetLastSelectedPyreHeart()
	{
		string pyreHeartId = metagameSaveData.lastSelectedPyreHeartID;
		// The "random" value is passed through unchanged. An ID that is not unlocked, including
		// null, yields null.
		if (pyreHeartId != "random" && !metagameSaveData.HasUnlockedPyreHeart(pyreHeartId))
		{
			return null;
		}
		return pyreHeartId;
	}

	/// <summary>
	/// Returns the string ID of the last selected class, whether it was 'random', or 
	/// if was from last run and is now available. If class is null or 'random' it
	/// will return null so that ClassSelection can do its work.
	/// </summary>
	/// <returns></returns>
	public string GetLastSelectedClass()
	{
		string classId = metagameSaveData.lastSelectedClassID;
		// Null is checked before StartsWith, and null then goes to the unlock check with a null
		// class.
		if(classId == null || !classId.StartsWith("random"))
		{
			if(!IsUnlockedAndAvailableWhenStartingRun(allGameData.FindClassData(classId)))
			{
				return null;
			}
		}
		return classId;
	}

	/// <summary>
	/// Returns the string ID of the last selected subclass, whether it was 'random', or 
	/// if was from last run and is now available. If class is null or 'random' it
	/// will return null so that ClassSelection can do its work.
	/// </summary>
	/// <returns></returns>
	public string GetLastSelectedSubClass()
	{
		string subClassId = metagameSaveData.lastSelectedSubClassID;
		if (subClassId == null || !subClassId.StartsWith("random"))
		{
			if(!IsUnlockedAndAvailableWhenStartingRun(allGameData.FindClassData(subClassId)))
			{
				return null;
			}
		}
		return subClassId;
	}

	public int GetLastSelectedMainChampionIndex()
	{
		return metagameSaveData.lastSelectedMainChampionIndex;
	}

	public int GetLastSelectedSubChampionIndex()
	{
		return metagameSaveData.lastSelectedSubChampionIndex;
	}

	public void SetClassSelectState(StartingConditions startingConditions, bool setAscensionLevel, bool setRegionRunDifficultyTier)
	{
		metagameSaveData.SetClassSelectState(startingConditions, setAscensionLevel, setRegionRunDifficultyTier);
	}

	#endregion

	#region Utility

	public List<RelicState> GetAllRelics()
	{
		List<RelicState> allRelics = new List<RelicState>();
		GetAllRelics(allRelics);
		return allRelics;
	}

	public void GetAllRelics(List<RelicState> allRelics)
	{
		allRelics.AddRange(GetCollectedRelics());
		allRelics.AddRange(GetCovenants());
		allRelics.AddRange(GetMutators());
		allRelics.AddRange(GetActiveSavePyreArtifactStates());
		allRelics.AddRange(GetSelectedSouls());
	}

	public int GetCurrentBranch()
	{
		return ActiveSaveData.GetCurrentBranch();
	}

	public void SetCurrentBranch(int branch)
	{
		ActiveSaveData.SetCurrentBranch(branch);
        GetRunState()?.SetChosenBranchAtCurrentDistance(branch);
    }

	public RunState GetRunState()
	{
		return ActiveSaveData?.GetRunState();
	}

	// This is required to cover the following conditions:
	// 1. Not reaching the end boss, but fighting until run length is complete (ex: 12 for main campaign) 
	// 2. Reaching the end boss, will not reach the true end boss, but fighting until the run length is complete minus one (because of the true end boss movement node)
	// 3. Reaching the end boss, will reach the true end boss, and fighting until run length (13 for main campaign)
	// 4. Will not be reaching the true end boss, and have fought up to end boss flow -> idle at final node, run should be marked as complete
	public bool HaveAllBattlesBeenCompleted()
	{
		bool deservedToMeetTheTrueEndBoss = DoesMeetCriteriaForFacingTrueFinalBoss(true, true);
		int lengthWithoutTrueFinalBoss = this.GetRunLengthWithoutTrueFinalBoss();
		int lengthWithTrueFinalBoss = GetRunLength();
		int currDist = this.GetCurrentDistance();
		
		// Examples for the main campaign: a run length of 13 with the true boss, or 12 without it,
		// counts as complete once the current distance reaches that length.
		if ((deservedToMeetTheTrueEndBoss && currDist >= lengthWithTrueFinalBoss) || (!deservedToMeetTheTrueEndBoss && currDist >= lengthWithoutTrueFinalBoss))
		{
			return true;
		}
		
		return false;
	}

	public int GetRunLength()
	{
		// -1 signals that there is no run state. Callers comparing against a distance should keep
		// that in mind.
		return GetRunState()?.GetRunLength() ?? -1;
	}

	public int GetRunLengthWithoutTrueFinalBoss()
	{
		if (GetRunState() == null)
		{
			return -1;
		}

		return GetRunLengthWithoutTrueFinalBoss(IsFtueRun, IsEndlessRun, IsRegionRun, GetBalanceData());
	}

	public static int GetRunLengthWithoutTrueFinalBoss(bool isFtueRun, bool isEndlessRun, bool isRegionRun, BalanceData balanceData)
	{
		int runLengthWithoutTrueEndBoss = balanceData.GetRunData(isFtueRun, isEndlessRun, isRegionRun).GetNumDistances();
		if (!isFtueRun && !isEndlessRun)
			runLengthWithoutTrueEndBoss--;	// Removes the "MovementNode" between the main end boss and the true end boss
		return runLengthWithoutTrueEndBoss;
	}

	public bool IsFtueRun => GetStartingConditions().IsFtueRun;

	public bool IsEndlessRun => ActiveSaveData?.IsEndless() ?? false;

	public bool IsRegionRun => GetRunType() == RunType.RegionRun;
	
	public bool HasAlliedChampion => relicManager.GetShouldAddAlliedChampionCardToStartingDeck() != RelicManager.AdditionalChampions.None;

	public void SetEndlessRun()
	{
		ActiveSaveData?.SetEndless();
	}

	public SaveData GetPotentialEndlessSaveData()
	{
		return potentialEndlessSaveData;
	}

	public RunData GetRunData()
	{
		return GetBalanceData().GetRunData(IsFtueRun, IsEndlessRun, IsRegionRun);
	}

	public int GetCurrentDistance()
	{
		return GetRunState()?.GetCurrentDistance() ?? -1;
	}

	public int GetDisplayDistance()
	{
		return GetDisplayDistance(GetCurrentDistance(), GetGameSequence());
	}

	public int GetNumTitanTrialsWon()
	{
		return ActiveSaveData?.GetNumTitanTrialsWon() ?? 0;
	}

	public static int GetDisplayDistance(int currentDistance, SaveData.GameSequence sequence)
	{
		if (sequence == SaveData.GameSequence.BattlePostCombatRewards)
		{
			//  we need to display the distance we just acquired rewards for...
			currentDistance--;
		}

		// Display distances are 1-based. Example: distance 0 displays as 1.
		return currentDistance + 1;
	}

	public bool HasCurrentScenario()
	{
		return GetCurrentScenarioData() != null;
	}

	public IReadOnlyList<MerchantGoodState> GetAllMerchantGoodStates()
	{
		return ActiveSaveData.GetMerchantGoodStates();
	}

	public ScenarioData GetScenarioData(int distance)
	{
		if (InTestScenario)
		{
			return testScenario;
		}
		
		// Patch FOR STANDALONE FTUE
		if (distance == -1)
			return null;
		
		RunState runState = GetRunState();

		RunData runData = GetRunData();

		// Distances at or beyond the run's node count have no scenario.
		if (distance >= runData.GetNumDistances())
		{
			return null;
		}
		
		NodeDistanceData nodeDistanceData = runData.GetDistanceData(distance);
		int randomScenarioIndex = runState.GetScenarioIndex(distance);
		// -1 marks a distance that has no scenario chosen.
		if (randomScenarioIndex == -1)
		{
			return null;
		}

		ScenarioData chosenScenario = nodeDistanceData.GetScenarioData(randomScenarioIndex);
		if (runData.RegionRunData.IsRegionRun)
		{
			chosenScenario = RegionRunSetupHelper.GetReplacementScenario(chosenScenario, this);
		}

		return chosenScenario;
	}

	public ScenarioData GetCurrentScenarioData()
	{
		if (InTestScenario)
		{
			return testScenario;
		}
		return GetScenarioData(GetCurrentDistance());
	}

	#endregion

	#region Pyre Heart Management

	/// <summary>
	/// Gets the current tower hp. Ensures that it will not return > max hp in case
	/// something screwed up and changed the max.
	/// </summary>
	/// <returns>The current tower hp.</returns>
	public int GetTowerHP()
	{
		if (ActiveSaveData == null)
		{
			return 0;
		}
		// Stored HP may exceed the current max when relic bonuses to max HP go away. The value is
		// clamped on every read instead of being rewritten.
		return Mathf.Clamp(ActiveSaveData.GetTowerHP(), 0, GetMaxTowerHP());
	}

	/// <summary>
	/// Sets the current tower hp.
	/// </summary>
	/// <param name="setHP">The hp.</param>
	private void SetTowerHP(int setHP)
	{
		// The clamp runs before the resurrection check, so any overkill reads as exactly 0 HP.
		// Resurrection is only offered when the clamped value reaches 0 or below.
		setHP = Mathf.Clamp(setHP, 0, GetMaxTowerHP());

		// Pyre heart resurrection
		float resurrectionHpPercent;
		if (setHP <= 0 && relicManager.TryApplyPyreHeartResurrection(out resurrectionHpPercent))
		{
			// Resurrection HP is rounded up, so a nonzero percent always leaves at least 1 HP.
			// Example: max 45 at 0.5 gives 22.5, which becomes 23.
			setHP = Mathf.CeilToInt(GetMaxTowerHP() * resurrectionHpPercent);
		}

		// Capture current hp pre-mod for comparison down below
		int currentHP = GetTowerHP();

		// Set new hp
		ActiveSaveData.SetTowerHP(setHP);

		// Separating these two, so that relicManager can evaluate first if setHP is associated with some damage counting
		if (setHP <= 0)
		{
			// This runs after the new HP is stored but before the HP-changed signal goes out.
			// Listeners therefore see the checkpoint already taken when the pyre hits 0.
			SetHPGoldCheckpoint();
		}

		// And dispatch the signal
		pyreHPChangedSignal?.Dispatch(new PyreHPChangedSignalData{newHP = setHP, totalHP = GetMaxTowerHP(), prevHP = currentHP});

		// Track relevant run stats
		if (setHP > currentHP && currentHP > 0)
		{
			IncrementRunStat(RunStat.StatType.PyreHealingDone, setHP - currentHP);
		}

		if(setHP < currentHP)
		{
			// Damage is counted from the clamped values. Example: 10 HP taking 25 damage records
			// 10, not 25.
			IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.PyreDamage, currentHP - setHP);
			IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulPyreDamageTaken, currentHP - setHP);
			CheckForNewUnlocks();
		}
	}

	/// <summary>
	/// Adjusts the current pyre hp by the amount specified. Positive to add, negative to subtract.
	/// Allows the pyre to die.
	/// </summary>
	/// <param name="amount">Amount.</param>
	public void AdjustTowerHP(int amount)
	{
		// The sum is clamped here and clamped again inside SetTowerHP. The logged value is the
		// resulting HP, not the amount it was adjusted by.
		int setAmt = Mathf.Clamp(GetTowerHP() + amount, 0, GetMaxTowerHP());
	    Log.Info(LogGroups.Gameplay, $"Adjusting health by {setAmt}");
		SetTowerHP(setAmt);
	}

	/// <summary>
	/// Gets the max tower hp.
	/// </summary>
	/// <returns>The max tower hp.</returns>
	public int GetMaxTowerHP()
	{
		if (ActiveSaveData == null)
		{
			return 0;
		}
		int maxHpDeltaFromRelics = GetAdditionalMaxHpFromRelics();
		// Relic bonuses are added on read and never written to the save. AdjustTowerMaxHP
		// therefore changes only the stored base.
		return ActiveSaveData.GetMaxTowerHP() + maxHpDeltaFromRelics;
	}

	/// <summary>
	/// Adjusts the max hp by the amount given.
	/// </summary>
	/// <param name="delta">The max hp amount. Positive to add, negative, to subtract.</param>
	public void AdjustTowerMaxHP(int delta)
	{
		if (ActiveSaveData == null)
		{
			return;
		}
		// Only the stored base has a floor of 1. The relic delta added in GetMaxTowerHP can still
		// push the effective max lower.
		int maxHP = Mathf.Max(1, ActiveSaveData.GetMaxTowerHP() + delta);
		ActiveSaveData.SetMaxTowerHP(maxHP);
	}

	public void RefreshMaxHP()
	{
		int currentHP = GetTowerHP();
		pyreHPChangedSignal.Dispatch(new PyreHPChangedSignalData{newHP = currentHP, totalHP = GetMaxTowerHP(), prevHP = currentHP});
	}

	#endregion
	
	#region Pyre Attack Management

	public int GetDisplayedPyreAttack()
	{
		int combatAttack;
		// While combat can report the pyre's attack, that value wins outright. The save-based base
		// plus modified attack is only shown outside combat.
		if (combatManager != null && combatManager.TryGetPyreAttack(out combatAttack))
		{
			return combatAttack;
		}

		int baseAttack = GetBasePyreAttack();
		int modifiedByRelics = GetModifiedPyreBaseAttack();
		return baseAttack + modifiedByRelics;
	}

	/// <summary>
	/// Adjusts by the amount specified. Positive to add, negative to subtract.
	/// </summary>
	/// <param name="delta">Attack Amount Amount.</param>
	public void AdjustPyreAttack(int delta)
	{
		if (ActiveSaveData == null)
		{
			return;
		}
		// The modified attack never drops below 0. Because of this floor, a negative delta
		// followed by the opposite positive delta may not return to the original value.
		int attack = Mathf.Max(0, ActiveSaveData.GetTowerModifiedBaseAttack() + delta);
		ActiveSaveData.SetTowerModifiedBaseAttack(attack);
	}

	public void RefreshPyreAttack()
	{
		pyreAttackChangedSignal.Dispatch(GetDisplayedPyreAttack(), GetDisplayedPyreNumAttacks());
	}

	/// <summary>
	/// Gets the base attack from the pyre character data + applies any modifiers from relic effects. Does not include any gained attack via "Upgrade Attack"
	/// </summary>
	/// <param name="notifyRelicTriggers"></param>
	/// <returns></returns>
	public int GetBasePyreAttack(bool notifyRelicTriggers = false)
	{
		int attack = GetActiveSavePyreCharacterData()?.GetPyreHeartData().GetAttack() ?? 0;
		int attackAfterRelics = relicManager != null ? relicManager.ApplyTowerDamageDealtModifiedRelicEffects(attack, notifyRelicTriggers) : attack;
		return roomManager != null ? roomManager.ApplyTowerDamageDealtRoomModifierEffects(attackAfterRelics) : attackAfterRelics;
	}

	/// <summary>
	/// Modified base attack includes attacked gained by upgrading "Pyre Damage" via dev tools or some relic effect
	/// </summary>
	/// <returns>Modified Base Attack</returns>
	public int GetModifiedPyreBaseAttack()
	{
		return ActiveSaveData?.GetTowerModifiedBaseAttack() ?? 0;
	}

	public int GetPyreUpgradeAttackAmount(int upgradeLevelIndex)
	{
		// A missing character, missing heart data or an out-of-range level all yield 0.
		return GetActiveSavePyreCharacterData()?.GetPyreHeartData()?.TryGetUpgradeAttack(upgradeLevelIndex, out int attack) == true ? attack : 0;
	}

	public int GetPyreUpgradeHealthAmount(int upgradeLevelIndex)
	{
		return GetActiveSavePyreCharacterData()?.GetPyreHeartData()?.TryGetUpgradeHP(upgradeLevelIndex, out int hp) == true ? hp : 0;
	}

	public int GetDisplayedPyreNumAttacks()
	{
		// There is always one attack, plus one for each multistrike status stack. Example: 2
		// stacks gives 3 attacks.
		return 1 + (relicManager != null ? relicManager.GetPyreStatusEffectCount("multistrike") : 0);
	}

	#endregion

	#region Unlockable Helpers

	public bool IsItemUnlockedForRun(IUnlockableData item, bool skipClassUnlockedCheck = false)
	{
		var classData = item?.GetLinkedClass();

		// Items with no linked class count as unlocked.
		if (classData == null)
			return true;

		// The class must be unlocked and its level must reach the item's unlock level. Example: an
		// item at level 3 needs class level 3 or higher.
		return IsClassUnlockedInRun(classData, skipClassUnlockedCheck) && GetClassLevelInRun(classData.GetID()) >= item.GetUnlockLevel();
	}

	public bool IsItemUnlockedInMetagame(IUnlockableData item)
	{
		var classData = item?.GetLinkedClass();

		if (classData == null)
			return true;

		return IsClassUnlockedInMetagame(classData) && GetClassLevelInMetagame(classData.GetID()) >= item.GetUnlockLevel();
	}
	
	#endregion
}
