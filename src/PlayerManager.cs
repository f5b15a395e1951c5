/*
 * Tracks per-run player state: energy, tower HP and gold changes go to the SaveManager, and a moon
 * phase toggles between New and Full. Manager references arrive through DepInjector callbacks, and
 * most methods return early or skip work when one is missing. Combat start and end reset the moon
 * to New, and each monster turn advances it. SetMoonPhase then pushes the phase into character
 * status effects, resources and relic effects, while preview mode writes a separate preview phase.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class PlayerManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
	/// <summary>
	/// Flag values are New = 1, Full = 2 by implicit increment and None = 4, each its own bit so
	/// phases can be OR-combined and tested against a mask.
	/// </summary>
	[System.Flags]
	public enum MoonPhase
	{
		New = 1,
		Full,
		None = 4
	}

	/// <summary>
	/// Additive ORs room and relic phase modifiers into the current phase, Exclusive replaces the
	/// phase with them when any exist, and Ignore uses the current phase alone.
	/// </summary>
	public enum MoonPhaseModifierMode
	{
		Additive,
		Exclusive,
		Ignore
	}

	/// <summary>
	/// Static, so any code can heal or damage the tower by dispatching an amount; each instance
	/// listens from Start until OnDestroy.
	/// </summary>
	public static Signal<int> healPlayerSignal = new Signal<int>();

	public Signal<int> energyChangedSignal = new Signal<int>();

	public Signal<MoonPhase> moonPhaseChangedSignal = new Signal<MoonPhase>();

	private int energy;

	private MoonPhase currentMoonPhase = MoonPhase.New;

	/// <summary>
	/// Shadow phase written while SaveManager is in preview mode, so previewed changes never
	/// overwrite currentMoonPhase.
	/// </summary>
	private MoonPhase currentMoonPhasePreview = MoonPhase.New;

	/// <summary>
	/// When false, SetMoonPhase only stores the phase and skips every status, resource and relic
	/// update.
	/// </summary>
	private bool isMoonPhaseTrackingActive;

	private bool wasMoonPhaseResetMidBattle;

	private bool isForgeTrackingActive;

	/// <summary>
	/// None has no entry, so applying None removes both moon status effects and adds nothing.
	/// </summary>
	private Dictionary<MoonPhase, string> mapMoonPhaseToID = new Dictionary<MoonPhase, string>
	{
		{ MoonPhase.New, "newmoon" },
		{ MoonPhase.Full, "fullmoon" }
	};

	private List<CharacterState> currentCharacters = new List<CharacterState>(24);

	private SaveManager saveManager;

	private CardManager cardManager;

	private MonsterManager monsterManager;

	private HeroManager heroManager;

	private RelicManager relicManager;

	private ScreenManager screenManager;

	private ReplayManager replayManager;

	public bool GetWasMoonPhaseResetMidBattle => wasMoonPhaseResetMidBattle;

	/// <summary>
	/// Only assigning true has an effect: it resyncs the preview phase to the real one; false is
	/// ignored.
	/// </summary>
	public bool PreviewMode
	{
		set
		{
			if (value)
			{
				ResetPreviewMoonPhase();
			}
		}
	}

	private void Start()
	{
		DepInjector.AddProvider(this);
		healPlayerSignal.AddListener(AdjustTowerHP);
	}

	private void OnDestroy()
	{
		GameObjectUtil.OrNull(monsterManager)?.RemoveCharactersNotification(this);
		DepInjector.Remove(this);
		healPlayerSignal.RemoveListener(AdjustTowerHP);
	}

	/// <summary>
	/// When MapProvider reports a SaveManager mapping, ResetDragonsHoardCap runs; a MonsterManager
	/// mapping subscribes this object to its character notifications, which OnDestroy removes.
	/// </summary>
	public void NewProviderAvailable(IProvider newProvider)
	{
		if (DepInjector.MapProvider<SaveManager>(newProvider, ref saveManager))
		{
			saveManager?.ResetDragonsHoardCap();
		}
		if (DepInjector.MapProvider<MonsterManager>(newProvider, ref monsterManager))
		{
			GameObjectUtil.OrNull(monsterManager)?.AddCharactersNotification(this);
		}
		DepInjector.MapProvider<HeroManager>(newProvider, ref heroManager);
		DepInjector.MapProvider<CardManager>(newProvider, ref cardManager);
		DepInjector.MapProvider<RelicManager>(newProvider, ref relicManager);
		DepInjector.MapProvider<ScreenManager>(newProvider, ref screenManager);
		DepInjector.MapProvider<ReplayManager>(newProvider, ref replayManager);
	}

	public void NewProviderFullyInstalled(IProvider newProvider)
	{
	}

	public void ProviderRemoved(IProvider removeProvider)
	{
		DepInjector.UnmapProvider(removeProvider, ref saveManager);
		DepInjector.UnmapProvider(removeProvider, ref cardManager);
		DepInjector.UnmapProvider(removeProvider, ref monsterManager);
		DepInjector.UnmapProvider(removeProvider, ref heroManager);
		DepInjector.UnmapProvider(removeProvider, ref relicManager);
		DepInjector.UnmapProvider(removeProvider, ref screenManager);
		DepInjector.UnmapProvider(removeProvider, ref replayManager);
	}

	/// <summary>
	/// Example: energy 3, add 5, maximum 6 gives 6 and dispatches 6; when energy is already at the
	/// maximum, the value is unchanged and no signal fires.
	/// </summary>
	public void AddEnergy(int addEnergy, bool suppressSignal = false)
	{
		if (saveManager == null)
		{
			return;
		}
		int num = energy;
		energy += addEnergy;
		energy = Mathf.Min(saveManager.GetBalanceData().GetMaxEnergy(), energy);
		if (energy != num && !suppressSignal)
		{
			energyChangedSignal.Dispatch(energy);
		}
	}

	/// <summary>
	/// Example: energy 2, remove 5 gives 0 and dispatches 0; removing from 0 leaves it unchanged
	/// with no signal.
	/// </summary>
	public void RemoveEnergy(int removeEnergy)
	{
		if (saveManager != null)
		{
			int num = energy;
			energy -= removeEnergy;
			energy = Mathf.Max(0, energy);
			if (energy != num)
			{
				energyChangedSignal.Dispatch(energy);
			}
		}
	}

	public void CheatSetEnergy(int value)
	{
	}

	public int GetEnergy()
	{
		return energy;
	}

	public int GetTowerHP()
	{
		if (saveManager != null)
		{
			return saveManager.GetTowerHP();
		}
		return 0;
	}

	/// <summary>
	/// One-argument adapter so the static healPlayerSignal can call the tower adjustment without
	/// damage-taken relic effects.
	/// </summary>
	private void AdjustTowerHP(int addHP)
	{
		AdjustTowerHP(addHP, false);
	}

	public void AdjustTowerHP(int addHP, bool triggerDamageTakenRelicEffects = false)
	{
		if (saveManager == null || saveManager.PreviewMode)
		{
			return;
		}
		// Healing is dropped entirely while relic rules disable tower healing; damage still
		// applies.
		if (addHP > 0)
		{
			RelicModifiedRules relicModifiedRules = saveManager.GetRelicModifiedRules();
			if (relicModifiedRules.GetTowerHealingDisabled())
			{
				return;
			}
		}
		if (addHP != 0)
		{
			Log.Info(LogGroups.Gameplay, $"Adjusting health by {addHP}");
			saveManager.AdjustTowerHP(addHP);
		}
		// Relic effects receive the damage as a positive amount: addHP -4 passes 4.
		if (triggerDamageTakenRelicEffects && addHP < 0)
		{
			relicManager?.ApplyTowerDamageTakenRelicEffects(-addHP);
		}
	}

	public void HealTowerHP(int healAmount)
	{
		if (saveManager == null)
		{
			return;
		}
		if (healAmount > 0)
		{
			RelicModifiedRules relicModifiedRules = saveManager.GetRelicModifiedRules();
			if (relicModifiedRules.GetTowerHealingDisabled())
			{
				return;
			}
		}
		// Zero or negative amounts do nothing here, unlike AdjustTowerHP, which applies negatives
		// as damage.
		if (healAmount <= 0)
		{
			return;
		}
		int towerHP = saveManager.GetTowerHP();
		int maxTowerHP = saveManager.GetMaxTowerHP();
		// Healing is capped at missing HP: HP 40 of 50 with healAmount 15 heals 10, and a full
		// tower heals nothing.
		healAmount = Mathf.Min(healAmount, maxTowerHP - towerHP);
		if (healAmount > 0)
		{
			saveManager.AdjustTowerHP(healAmount);
			Log.Info(LogGroups.Gameplay, $"Healing train by {healAmount}");
		}
	}

	/// <summary>
	/// Gold is adjusted first, then the coroutine waits for relic reactions to the adjustment.
	/// </summary>
	public IEnumerator AdjustGold(int count, bool isReward = false)
	{
		if (saveManager == null)
		{
			yield break;
		}
		saveManager.AdjustGold(count, isReward);
		if (relicManager != null)
		{
			yield return relicManager.ApplyAdjustedGoldRelicEffects();
		}
	}

	public bool GetHasDragonsHoardCardEffect()
	{
		if (saveManager != null)
		{
			return saveManager.GetDeckHasDragonsHoardCardEffect();
		}
		return false;
	}

	/// <summary>
	/// Reads and writes go to the preview phase while SaveManager is in preview mode; a non-preview
	/// write sets both fields, so the preview starts from the real phase.
	/// </summary>
	public MoonPhase CurrentMoonPhase
	{
		get
		{
			if (saveManager != null && saveManager.PreviewMode)
			{
				return currentMoonPhasePreview;
			}
			return currentMoonPhase;
		}
		set
		{
			if (saveManager != null && saveManager.PreviewMode)
			{
				currentMoonPhasePreview = value;
			}
			else
			{
				currentMoonPhase = (currentMoonPhasePreview = value);
			}
		}
	}

	/// <summary>
	/// Example: current New (1) in Additive mode with a room modifier of Full (2) gives 3, which
	/// matches mask 2; Exclusive with the same modifier gives 2, so mask 1 fails. coreGameManagers
	/// must be non-null because its room manager is always queried.
	/// </summary>
	public bool CurrentMoonPhaseMatches(int mask, MoonPhaseModifierMode modifierMode, int roomIndex, ICoreGameManagers coreGameManagers)
	{
		int moonPhase = (int)((saveManager != null && saveManager.PreviewMode) ? currentMoonPhasePreview : currentMoonPhase);
		int phaseModifiers = 0;
		RoomState room = coreGameManagers.GetRoomManager().GetRoom(roomIndex);
		if (room != null)
		{
			switch (modifierMode)
			{
			case MoonPhaseModifierMode.Additive:
			case MoonPhaseModifierMode.Exclusive:
			{
				room.GetRoomStateModifiedMoonPhase(out var roomModifiedMoonPhase);
				phaseModifiers |= roomModifiedMoonPhase;
				break;
			}
			}
		}
		if (relicManager != null)
		{
			switch (modifierMode)
			{
			case MoonPhaseModifierMode.Additive:
			case MoonPhaseModifierMode.Exclusive:
			{
				relicManager.GetRelicModifiedMoonPhase(out var relicModifiedMoonPhase);
				phaseModifiers |= relicModifiedMoonPhase;
				break;
			}
			}
		}
		switch (modifierMode)
		{
		case MoonPhaseModifierMode.Additive:
			moonPhase |= phaseModifiers;
			break;
		case MoonPhaseModifierMode.Exclusive:
			if (phaseModifiers != 0)
			{
				moonPhase = phaseModifiers;
			}
			break;
		}
		return (moonPhase & mask) != 0;
	}

	/// <summary>
	/// The phase is stored before the manager checks, so it changes even when a manager is missing
	/// and the rest is skipped.
	/// </summary>
	public IEnumerator SetMoonPhase(MoonPhase phase, bool shouldTriggerShift = true)
	{
		CurrentMoonPhase = phase;
		if (cardManager == null)
		{
			yield break;
		}
		if (monsterManager == null)
		{
			yield break;
		}
		if (heroManager == null)
		{
			yield break;
		}
		if (relicManager == null)
		{
			yield break;
		}
		if (isMoonPhaseTrackingActive)
		{
			if (saveManager != null && !saveManager.PreviewMode)
			{
				moonPhaseChangedSignal.Dispatch(CurrentMoonPhase);
			}
			// Heroes then monsters are gathered into the shared scratch list, which is cleared
			// afterwards, so each gets the new phase status before any resource or relic update
			// runs.
			heroManager.AddCharactersToList(currentCharacters);
			monsterManager.AddCharactersToList(currentCharacters);
			{
				foreach (CharacterState currentCharacter in currentCharacters)
				{
					ApplyMoonPhaseToCharacter(currentCharacter, CurrentMoonPhase);
				}
				currentCharacters.Clear();
				// Order: card resource, relic effects, optional monster and hero shift reactions,
				// then monster resource; each step is awaited before the next.
				yield return cardManager.UpdateMoonPhasePlayerResource();
				yield return relicManager.ApplyMoonPhaseChangedRelicEffects();
				if (shouldTriggerShift)
				{
					yield return monsterManager.OnMoonPhaseChanged(phase);
					yield return heroManager.OnMoonPhaseChanged(phase);
				}
				yield return monsterManager.UpdateMoonPhasePlayerResource();
			}
		}
	}

	private void ApplyMoonPhaseToCharacter(CharacterState character, MoonPhase phase)
	{
		// Every mapped moon status is removed first, so a character ends with at most one of them.
		foreach (KeyValuePair<MoonPhase, string> item in mapMoonPhaseToID)
		{
			character.RemoveStatusEffect(item.Value);
		}
		if (mapMoonPhaseToID.TryGetValue(phase, out var value))
		{
			character.AddStatusEffect(value, 1);
		}
	}

	public void ResetMoonPhase()
	{
		SetMoonPhase(MoonPhase.New, shouldTriggerShift: false);
	}

	public void ResetPreviewMoonPhase()
	{
		currentMoonPhasePreview = currentMoonPhase;
	}

	public IEnumerator AdvanceMoonPhase(int amount = 1)
	{
		int i = 0;
		while (i < amount)
		{
			// Any phase other than Full, None included, advances to Full; Full goes to New.
			// Example: amount 2 from New runs Full then New; amount 0 or less does nothing.
			MoonPhase phase = ((CurrentMoonPhase != MoonPhase.Full) ? MoonPhase.Full : MoonPhase.New);
			yield return SetMoonPhase(phase);
			int num = i + 1;
			i = num;
		}
	}

	public bool GetHasMoonPhaseCardEffect()
	{
		// Tracking switched on by OnCardAdded counts as having the effect without asking the deck.
		if (isMoonPhaseTrackingActive)
		{
			return true;
		}
		if (saveManager != null)
		{
			return saveManager.GetDeckHasMoonPhaseCardEffect();
		}
		return false;
	}

	public bool GetHasForgeCardEffect()
	{
		if (saveManager != null)
		{
			return saveManager.GetDeckHasForgeCardEffect();
		}
		return false;
	}

	public bool GetHasChargedEchoCardEffect()
	{
		if (saveManager != null)
		{
			return saveManager.GetDeckHasChargedEchoCardEffect();
		}
		return false;
	}

	/// <summary>
	/// The saveManager parameter shadows the field, so these resets act on the passed instance.
	/// </summary>
	public void OnStartGame(SaveManager saveManager)
	{
		saveManager.ResetDragonsHoard();
		saveManager.ResetForgePoints();
		saveManager.ResetPermanentlyDisabledAbilities();
		isMoonPhaseTrackingActive = saveManager.GetDeckHasMoonPhaseCardEffect();
		ResetMoonPhase();
		isForgeTrackingActive = saveManager.GetDeckHasForgeCardEffect();
		saveManager.SetForgeToggleActive(isActive: true);
	}

	public IEnumerator OnCombatStart()
	{
		// Tracking is re-read from the deck at each combat start, and the reset to New skips
		// monster and hero shift reactions.
		isMoonPhaseTrackingActive = GameObjectUtil.OrNull(saveManager)?.GetDeckHasMoonPhaseCardEffect() ?? false;
		yield return SetMoonPhase(MoonPhase.New, shouldTriggerShift: false);
	}

	public IEnumerator OnCombatEnd()
	{
		// Outside preview, forge points are either set to the amount a relic says to conserve or
		// reset.
		if (saveManager != null && !saveManager.PreviewMode && relicManager != null)
		{
			if (relicManager.ShouldConserveForgePoints(out var forgePointsToConserve))
			{
				saveManager.SetForgePoints(forgePointsToConserve);
			}
			else
			{
				saveManager.ResetForgePoints();
			}
		}
		yield return SetMoonPhase(MoonPhase.New, shouldTriggerShift: false);
	}

	public void OnEndOfCombatTurn()
	{
		if (isForgeTrackingActive)
		{
			RecordReplayForgeEndOfCombatTurn();
		}
	}

	public IEnumerator OnEndOfMonsterTurn()
	{
		yield return AdvanceMoonPhase();
	}

	public IEnumerator OnCharacterSpawned(CharacterState character)
	{
		// Newly spawned characters get the current phase status only while tracking is active.
		if (isMoonPhaseTrackingActive)
		{
			ApplyMoonPhaseToCharacter(character, CurrentMoonPhase);
		}
		yield break;
	}

	public void OnCardAdded(CardState addedCard)
	{
		// Only the first moon-phase card switches tracking on; if that happens in battle, the
		// mid-battle flag is raised and the HUD's ActivateLunaCovenUI is called.
		if (!isMoonPhaseTrackingActive && addedCard.HasMoonPhaseCardEffect())
		{
			isMoonPhaseTrackingActive = true;
			if (saveManager != null && saveManager.GetGameSequence() == SaveData.GameSequence.InBattle)
			{
				wasMoonPhaseResetMidBattle = true;
			}
			if (screenManager != null && screenManager.GetScreen(ScreenName.Hud) is Hud hud)
			{
				hud.ActivateLunaCovenUI();
			}
		}
		if (addedCard.HasDragonsHoardCardEffect() && screenManager != null && screenManager.GetScreen(ScreenName.Hud) is Hud dragonsHoardHud)
		{
			dragonsHoardHud.ActivateDragonsHoardUI();
		}
		if (addedCard.HasForgeCardEffect())
		{
			isForgeTrackingActive = true;
			if (screenManager != null && screenManager.GetScreen(ScreenName.Hud) is Hud forgeHud)
			{
				forgeHud.ActivateForgePointsUI();
			}
		}
	}

	public IEnumerator OnCardPlayedPreEffectsFired(CardState cardState, int roomIndex, SpawnPoint dropLocation, bool fromDirectPlay, ICoreGameManagers coreGameManagers)
	{
		// A card gets the battle-long forge upgrade only when played directly and of interest,
		// while tracking is on, the toggle is active and forge points remain.
		if (saveManager != null && cardState != null && fromDirectPlay && isForgeTrackingActive && CardForgeHelper.IsCardOfInterest(cardState, coreGameManagers) && saveManager.IsForgeToggleActive() && saveManager.GetForgePoints() > 0)
		{
			yield return CardForgeHelper.ApplyForgePointsUpgradeToCard(cardState, dropLocation, CardUpgradeLifetime.TemporaryUntilEndOfBattle, coreGameManagers);
		}
	}

	public void RecordReplayForgeEndOfCombatTurn()
	{
		if (saveManager != null && replayManager != null && isForgeTrackingActive)
		{
			replayManager.RecordEntry(new ReplayEntryForgeEndOfCombatTurn(saveManager.IsForgeToggleActive()));
		}
	}

	public void ReplayRecordForgeOnPlayCard(CardState playCard, ICoreGameManagers coreGameManagers)
	{
		// Skipped in undo mode and during replay playback, so those passes add no entries.
		if (saveManager != null && replayManager != null && isForgeTrackingActive && !saveManager.IsInUndoMode && !replayManager.IsPlayingBackAReplay() && CardForgeHelper.IsCardOfInterest(playCard, coreGameManagers))
		{
			replayManager.RecordEntry(new ReplayEntryForgeOnPlayCard(saveManager.IsForgeToggleActive()));
		}
	}

	public IEnumerator HandleMoonPhaseResetMidBattle()
	{
		// The flag is cleared before the first yield, so a second start of this coroutine
		// meanwhile finds it false and does nothing.
		if (wasMoonPhaseResetMidBattle)
		{
			wasMoonPhaseResetMidBattle = false;
			// The pooled list is handed back when the using block ends; characters are reset one
			// at a time, each awaited.
			using (GenericPools.GetList<CharacterState>(out var characterStates))
			{
				if (heroManager != null)
				{
					heroManager.AddCharactersToList(characterStates);
				}
				if (monsterManager != null)
				{
					monsterManager.AddCharactersToList(characterStates);
				}
				foreach (CharacterState item in characterStates)
				{
					yield return item.ResetMoonPhaseUnderstanding();
				}
			}
		}
	}

	public IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
	{
		if (saveManager != null && !saveManager.PreviewMode)
		{
			// Characters with a forge-upgrade room modifier trigger a forge UI refresh outside
			// preview; a card whose last forge amount is positive also shows a forged
			// notification.
			if (character.HasRoomStateModifier<IRoomStateForgeUpgradeModifier>() && screenManager != null && screenManager.GetScreen(ScreenName.Hud) is Hud hud)
			{
				hud.ForceRefreshForgePointsUI();
			}
			if (fromCard != null && fromCard.GetLastForgedAmount() > 0)
			{
				CardForgeHelper.ShowCharacterForgedNotification(character, fromCard);
			}
		}
		yield break;
	}

	public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
	{
		if (saveManager != null && !saveManager.PreviewMode && character.HasRoomStateModifier<IRoomStateForgeUpgradeModifier>() && screenManager != null && screenManager.GetScreen(ScreenName.Hud) is Hud hud)
		{
			hud.ForceRefreshForgePointsUI();
		}
		yield break;
	}

	public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
	{
	}

	public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect)
	{
	}

	public IEnumerator NoMoreHeroes()
	{
		yield break;
	}
}
