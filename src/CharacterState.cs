/*
 * Holds one combat character's live state and drives its setup, card-upgrade application and
 * reversal, room-state modifiers and triggers. InitialSetup fetches the managers, builds the base
 * StateInformation from the character data and installs triggers and room modifiers. Setup then
 * places the character, plays spawn effects and layers on spawner-card modifiers and starting
 * status effects. Every stat read or write goes through PrimaryStateInformation, which picks one
 * of three StateInformation objects, so preview changes stay apart from the real state. Most
 * members first assert the object has not reached the remove list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
	public const int NoHealthFloor = 0;
	public const int HealthFloor = 1;
	public const int HealthCeiling = 99999;
	public const int AttackDamageFloor = 0;
	public const int StatusEffectStacksFloor = 0;
	public const int StatusEffectStacksCeiling = 9999;
	public const int MovementSpeedFloor = 0;
	public const float AscensionFadeoutDuration = 0.1f;
	public const int RemoveAllStatusEffectsFlag = -1;
	public const char TeamEnemyMarker = 'E';
	public const char TeamPlayerMarker = 'P';
	/// <summary>
	/// Dividing by 3.5 means a hero ascension pause of 0.7 gives a 0.2 move; with no active timing
	/// the duration is 0.
	/// </summary>
	public float AscensionMoveDuration => (ActiveTiming?.HeroAscensionPause ?? 0f) / 3.5f;
	public bool PreviewMode { get; set; }
	[SerializeField] private CharacterUI charUI;

	private bool _temporaryPreviewsEnabled;
	public bool TemporaryPreviewsEnabled
	{
		get => _temporaryPreviewsEnabled;

		// Enabling takes a deep copy of whatever PrimaryStateInformation returns before the flag
		// flips (the preview state if PreviewMode is set, else the primary one), so temporary
		// edits never touch the state they came from. Disabling also clears PreviewMode, so reads
		// fall back to the primary state.
		set
		{
			if (value)
			{
				_temporaryStateInformation = PrimaryStateInformation.DeepCopyForPreview();
			}
			_temporaryPreviewsEnabled = value;
			PreviewMode = value;
			PrepareEnchantmentsForPreview();
			SpawnPoint previousSpawnPoint = _primaryStateInformation.spawnPoint;
			SpawnPoint newSpawnPoint = _temporaryStateInformation.spawnPoint;
			// If the temporary copy moved the character, putting it back at the primary spawn
			// point keeps the scene in step with the restored state.
			if (!value && previousSpawnPoint != newSpawnPoint)
			{
				SetSpawnPoint(previousSpawnPoint, false, !previousSpawnPoint.GetRoomOwner().HasSpawningCharacterPoint());
			}
		}
	}
	public bool SpawnedInPreviewMode { get; private set; }

	private StateInformation _primaryStateInformation;
	private StateInformation _previewStateInformation;
	private StateInformation _temporaryStateInformation;
	/// <summary>
	/// Precedence is temporary, then preview, then primary. Members such as IsSacrifice and
	/// IsRecruitedUnit read and write through this, so in a preview mode they change the copy and
	/// not the real state.
	/// </summary>
	private StateInformation PrimaryStateInformation
	{
		get
		{
			if (TemporaryPreviewsEnabled)
			{
				return _temporaryStateInformation;
			}
			else if (PreviewMode)
			{
				return _previewStateInformation;
			}
			else
			{
				return _primaryStateInformation;
			}
		}
	}

	
	Sprite sprite;
	RuntimeAnimatorController animationController;

	CharacterDeathVFX.Type deathType;
	bool isOuterTrainBoss;
	bool isTrueFinalBoss;
	bool isCompanionBoss;
	BossState.AttackPhase validBossAttackPhase;
	bool isMiniboss;
	bool isPyreHeart;
	bool blockVisualSizeIncrease;
	bool isClone;
	LansaLix.BossAnchor anchor;
	bool additionalInfoHidden;

	List<CharacterTriggerState> triggers;
	List<SubtypeData> subtypes;
	BossState bossState;
	CharacterChatterData characterChatterData;
	string characterNameKey;
	List<string> characterLoreTooltipKeys;
	CoreSoundEffectData soundEffectData;

	Team.Type teamType;
	DestroyedState destroyedState = DestroyedState.None;
	bool allowDestroyedAccess;
	CardState spawnerCard;
	CharacterData characterData;
	CharacterData originalCharacterData;
	ICharacterManager characterManager;
	AllGameManagers allGameManagers;
	CombatManager combatManager;
	PreferencesManager preferencesManager;
	StatusEffectManager statusEffectManager;
	RelicManager relicManager;
	SaveManager saveManager;
	SoundManager soundManager;
	LansaLix.GameVFXManager vfxManager;
	LansaLix.SceneVFXManager sceneVfxManager;
	RoomManager roomManager;
	PopupNotificationManager popupNotificationManager;
	LansaLix.CameraControls gameCamera;
	BalanceData.TimingData overrideTimingData;
	BalanceData overrideBalanceData;
	bool hasPlayedDeathAnimation;
	LansaLix.CoroutineController movementCoroutineController;

	QueuedWorldMovementData queuedWorldMovementData;

	void Awake()
	{
		_weakReference.Set(this);
	}

	/// <summary>
	/// Tweens are killed and manager references dropped first, each of the three state objects gets
	/// its own OnDestroy, and the weak reference is cleared so holders of it no longer reach this
	/// object.
	/// </summary>
	void OnDestroy()
	{
		KillTweens();
		combatManager = null;
		allGameManagers = null;
		characterManager = null;
		roomManager = null;
		anchor = null;

		_temporaryStateInformation?.OnDestroy();
		_previewStateInformation?.OnDestroy();
		_primaryStateInformation?.OnDestroy();

		_weakReference.Clear();
	}

	/// <summary>
	/// Must run before the other members, since it fills the manager fields and the state they all
	/// read.
	/// </summary>
	public void InitialSetup(CharacterStateSetup setup)
	{
		Log.Info(LogGroups.Gameplay, "Running CharacterState.Setup for " + setup.characterData.GetAssetKey());

		AssertNotDestroyed(DestroyedState.InRemoveList);

		allGameManagers = setup.allGameManagers;
		combatManager = allGameManagers.GetCombatManager();
		preferencesManager = allGameManagers.GetPreferencesManager();
		statusEffectManager = allGameManagers.GetStatusEffectManager();
		relicManager = allGameManagers.GetRelicManager();
		saveManager = allGameManagers.GetSaveManager();
		soundManager = allGameManagers.GetSoundManager();
		vfxManager = allGameManagers.GetGameVfxManager();
		sceneVfxManager = allGameManagers.GetSceneVfxManager();

		// Room manager, popup manager and camera stay null outside the main scene, so code that
		// uses roomManager either checks it for null or runs only in the main scene.
		if (allGameManagers.AreMainSceneOnlyManagersInitialized())
		{
			roomManager = allGameManagers.GetRoomManager();
			popupNotificationManager = allGameManagers.GetPopupNotificationManager();
			gameCamera = allGameManagers.GetGameCamera();
		}

		characterManager = setup.characterManager;

		CheatId = setup.cheatId;
		debugName = ToString();

		characterData = setup.characterData;

		// A unit ability the save marks as permanently disabled is dropped here, so the cooldowns
		// below fall back to 0 and no ability-common triggers are added later.
		CardData unitAbility = GetInitialUnitAbility(characterData, setup.spawnerCard, out bool isFromEquipment);
		if (unitAbility != null && saveManager.HasAbilityBeenPermanentlyDisabled(unitAbility.GetID()))
		{
			unitAbility = null;
		}

		// The primary state has to exist before UpdateHp, SetupTriggers and the rest, because they
		// read it through PrimaryStateInformation.
		_primaryStateInformation = new()
		{
			MaxHp = characterData.GetHealth(),
			Size = characterData.GetSize(),
			canBeHealed = characterData.GetCanBeHealed(),
			canAttack = characterData.GetCanAttack(),
			ascendsTrainAutomatically = characterData.GetAscendsTrainAutomatically(),
			loopsBetweenTrainFloors = characterData.GetLoopsBetweenTrainFloors(),
			AttackDamage = characterData.GetAttackDamage(),
			cooldown = unitAbility?.GetCooldownAfterActivated() ?? 0,
			cooldownAtSpawn = unitAbility?.GetCooldownAtSpawn() ?? 0,
			isUnitAbilityFromEquipment = false,
			isUnitAbilityResolving = false,
			unitAbilityCardData = unitAbility,
			prevUnitAbilityCardData = null,
			statusEffects = new(),
			EquipmentLimit = characterData.GetEquipmentLimit(),
		};
		IsRecruitedUnit = setup.isRecruitedUnit;
		deathType = setup.characterData.GetDeathType();
		isOuterTrainBoss = setup.characterData.IsOuterTrainBoss();
		isCompanionBoss = setup.characterData.IsCompanionBoss();
		validBossAttackPhase = setup.characterData.GetValidBossAttackPhase();
		isMiniboss = setup.characterData.IsMiniboss();
		blockVisualSizeIncrease = setup.characterData.BlockVisualSizeIncrease();

		// Starts the character at full health, at the MaxHp just taken from its data.
		UpdateHp(PrimaryStateInformation.MaxHp);

		teamType = setup.characterTeam;
		// The spawner card is stored before triggers and room modifiers are built, since those
		// steps check it for purification and for upgrades.
		SetSpawnerCard(setup.spawnerCard);

		sprite = setup.characterSprite;
		animationController = setup.characterData.GetAnimatorController();

		ValidateUnitAbility();
		SetupTriggers(setup.characterData);
		SetupUpgradeTriggers(setup.spawnerCard);

		SetupSubtypes(setup.characterData);
		SetupRoomModifiers(setup.characterData, roomManager);
		SetupUpgradeRoomModifiers(setup.characterData, roomManager);

		bossState = new BossState(this, characterData.GetBossActionData());

		characterNameKey = setup.characterData.GetNameKey();
		characterChatterData = setup.characterData.GetCharacterChatterData();
		characterLoreTooltipKeys = setup.characterData.GetCharacterLoreTooltipKeys();

		charUI.Setup(this, allGameManagers, gameCamera?.mainCamera);
		soundEffectData = GetComponent<CoreSoundEffectHolder>().OrNull()?.SoundEffectData;
		DoMovementIdle();
	}

	public string GetName()
	{
		return characterNameKey.Localize();
	}

	public void PlayIdleWithoutSetup()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		charUI.PlayIdleWithoutSetup(this);
		enabled = false;
	}

	/// <summary>
	/// Coroutine: the caller must drive it to the end, because modifiers and starting status
	/// effects are only applied after the yields.
	/// </summary>
	public IEnumerator Setup(CharacterStateSetup setup, SpawnPoint startingSpawnPoint = null, SetupVfxData setupVfxData = null, bool createInPreviewState = false)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		InitialSetup(setup);

		SetSpawnPoint(startingSpawnPoint, false, !createInPreviewState);

		// For monsters the room rearranges its spawn points, after which the point stored in the
		// state may differ from the one passed in; the stored point wins and SetSpawnPoint runs
		// again with it.
		if (GetTeamType() == Team.Type.Monsters)
		{
			if (!createInPreviewState)
			{
				startingSpawnPoint?.GetRoomOwner().UpdateSpawnPointPositions(Team.Type.Monsters);
				roomManager.MarkRoomSpawnComplete();
			}

			if (startingSpawnPoint != PrimaryStateInformation.spawnPoint)
			{
				startingSpawnPoint = PrimaryStateInformation.spawnPoint;
			}
			SetSpawnPoint(startingSpawnPoint, false, !createInPreviewState);
		}

		// Spawn VFX play only for a real spawn; the sprite fades out while the effect appears at
		// the first character-floor location.
		if (setupVfxData != null && !setupVfxData.previewMode && !createInPreviewState)
		{
			GetCharacterUI().DoSpriteFadeout(0.2f, false, 0);

			if (GetFirstVFXPosition(VfxAtLoc.Location.CharacterFloor, out var pos))
			{
				vfxManager.SpawnVfx(setupVfxData.prefab, pos, setupVfxData.previewMode);
			}
		}

		// This runs before the modifier and status-effect steps, so those steps write into
		// whichever state object the preview flags then select.
		if (createInPreviewState)
		{
			this.SpawnedInPreviewMode = true;
			EnableCombatPreviews();
		}

		PlayCharacterSound("Combat_Spawn");

		yield return ApplyBasicAbilityModifiers();
		yield return UpdateMoonPhaseUnderstanding();
		AssertNotDestroyed(DestroyedState.InRemoveList);
		SetupStartingStatusEffects(setup.characterData);

		UpdateCharacterStateUI();
	}

	/// <summary>
	/// Setup for the logbook: charUI is set to null while the modifier, equipment and status-effect
	/// steps run, and the finally block puts it back even if the coroutine is disposed part way
	/// through.
	/// </summary>
	public IEnumerator SetupForLogbook()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		CharacterUI backupCharUI = charUI;
		try
		{
			charUI = null;
			yield return ApplyBasicAbilityModifiers();
			yield return SetupGraftedEquipment(null);
			AssertNotDestroyed(DestroyedState.InRemoveList);
			SetupStartingStatusEffects(characterData);
			UpdateCharacterStateUI();
		}
		finally
		{
			charUI = backupCharUI;
		}
	}

	public int CheatId { get; private set; }

	public bool IsSacrifice { get => PrimaryStateInformation.isSacrifice; private set => PrimaryStateInformation.isSacrifice = value; }
	public bool IsRecruitedUnit { get => PrimaryStateInformation.isRecruitedUnit; private set => PrimaryStateInformation.isRecruitedUnit = value; }

	public bool IsEnchanter { get; private set; }
	public CardState SacrificeCard { get; private set; }

	/// <summary>
	/// A timing override set on this character takes priority over the combat manager's active
	/// timing; GetBalanceData below works the same way.
	/// </summary>
	public BalanceData.TimingData ActiveTiming => overrideTimingData ?? combatManager.ActiveTiming;
	public BalanceData GetBalanceData() => overrideBalanceData ?? combatManager.GetBalanceData();

	public WeakRef<CharacterState> GetWeakReference()
	{
		return _weakReference;
	}

	void Update()
	{
		GetCharacterUI()?.UpdateClipBottom(this, gameCamera, roomManager);
		GetCharacterUI()?.UpdateGradientEffect();
		GetCharacterUI()?.UpdateDissolveEffect();
	}

	public IReadOnlyList<CardUpgradeState> GetAppliedCardUpgrades()
	{
		return PrimaryStateInformation.appliedCardUpgrades;
	}

	/// <summary>
	/// A null upgrade counts as not applied; otherwise applied upgrades are counted by data id, so
	/// separate states of the same upgrade data all count.
	/// </summary>
	public bool HasUpgrade(CardUpgradeData upgradeData)
	{
		return upgradeData != null ? CardUpgradeHelper.GetUpgradesWithDataIdCount(PrimaryStateInformation.appliedCardUpgrades, upgradeData.GetID()) > 0 : false;
	}

	public int GetAppliedUpgradeCount(CardUpgradeData upgradeData)
	{
		return upgradeData != null ? CardUpgradeHelper.GetUpgradesWithDataIdCount(PrimaryStateInformation.appliedCardUpgrades, upgradeData.GetID()) : 0;
	}

	public int GetAppliedUpgradeCount(CardUpgradeState upgradeState)
	{
		return upgradeState != null ? CardUpgradeHelper.GetUpgradesWithDataIdCount(PrimaryStateInformation.appliedCardUpgrades, upgradeState.GetCardUpgradeDataId()) : 0;
	}

	/// <summary>
	/// Steps run in a fixed order: uniqueness and room-capacity checks, stat changes, HP changes,
	/// triggers, unit ability, room modifiers, status effects, then the trigger queue.
	/// onUpgradeFinished gets Failed_RoomFull, Failed_Dead or Success; a unique upgrade already
	/// present ends the coroutine without calling it.
	/// </summary>
	public IEnumerator ApplyCardUpgrade(CardUpgradeState cardUpgradeState, bool fromSpawn = false, string upgradeId = "", bool addRoomStateModifiers = true, bool forceCharacterTriggerTooltipsHidden = false, CardState sourceEquipment = null, Action<UpgradeApplicationResult> onUpgradeFinished = null, TrainRoomAttachmentState sourceTrainRoomAttachment = null, bool isFromHiddenTrigger = false)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		if (cardUpgradeState.IsUnique() && CardUpgradeHelper.ContainsUpgradeWithDataId(PrimaryStateInformation.appliedCardUpgrades, cardUpgradeState))
		{
			yield break;
		}

		int sizeDelta = cardUpgradeState.GetAdditionalSize();
		bool allowSizeIncrease = PrimaryStateInformation.spawnPoint != null;
		// A character with no spawn point has no room to fill, so the size increase is allowed.
		// Otherwise, with room max 7 and count 5, a size gain of 2 passes (5 <= 5) and a gain of 3
		// fails (5 <= 4).
		if (sizeDelta > 0 && cardUpgradeState.GetRestrictSizeToRoomCapacity())
		{
			bool canSizeIncrease = !allowSizeIncrease;
			if (allowSizeIncrease)
			{
				CapacityInfo capacityInfo = roomManager.GetRoom(PrimaryStateInformation.spawnPoint.GetRoomOwner().GetRoomIndex()).GetCapacityInfo(teamType);
				canSizeIncrease = capacityInfo.count <= capacityInfo.max - sizeDelta;
			}

			if (!canSizeIncrease)
			{
				onUpgradeFinished?.Invoke(UpgradeApplicationResult.Failed_RoomFull);
				yield break;
			}
		}

		// Damage is clamped at AttackDamageFloor after adding, so damage 3 with an upgrade of -5
		// ends at 0, not -2; the upgrade-damage tally is clamped the same way.
		PrimaryStateInformation.appliedCardUpgrades.Add(cardUpgradeState);
		PrimaryStateInformation.Size += sizeDelta;
		PrimaryStateInformation.AttackDamage += cardUpgradeState.GetAttackDamage();
		PrimaryStateInformation.AttackDamageAddedFromUpgrades += cardUpgradeState.GetAttackDamage();
		PrimaryStateInformation.AttackDamage = Mathf.Max(PrimaryStateInformation.AttackDamage, AttackDamageFloor);
		PrimaryStateInformation.AttackDamageAddedFromUpgrades = Mathf.Max(PrimaryStateInformation.AttackDamageAddedFromUpgrades, AttackDamageFloor);
		PrimaryStateInformation.DamageBuff += cardUpgradeState.GetAttackDamageBuff();

		PrimaryStateInformation.EquipmentLimit += cardUpgradeState.GetAdditionalEquipmentLimit();
		PrimaryStateInformation.EquipmentLimit = Mathf.Min(PrimaryStateInformation.EquipmentLimit, CharacterData.MaxEquipment);

		// A healer's heal amount follows the same damage delta, clamped at 0, but is left alone in
		// preview mode.
		if (GetHealerEffect() != null && !PreviewMode)
		{
			int newHealAmount = GetHealerEffect().GetParamInt() + cardUpgradeState.GetAttackDamage();

			newHealAmount = Mathf.Max(newHealAmount, AttackDamageFloor);
			GetHealerEffect().SetParamInt(newHealAmount);
		}

		// A max-HP loss can kill the character. The coroutine then stops with Failed_Dead, and the
		// stat changes made above stay applied.
		int healthChange = cardUpgradeState.GetAdditionalHP();
		if (healthChange < 0)
		{
			yield return DebuffMaxHP(Mathf.Abs(healthChange));

			if (!IsAlive)
			{
				onUpgradeFinished?.Invoke(UpgradeApplicationResult.Failed_Dead);
				yield break;
			}
		}
		else if (healthChange > 0)
		{
			yield return BuffMaxHP(healthChange);
		}

		int unhealedHealthChange = cardUpgradeState.GetAdditionalUnhealedHP();
		if (unhealedHealthChange < 0)
		{
			yield return DebuffMaxHP(Mathf.Abs(unhealedHealthChange));
			if (!IsAlive)
			{
				onUpgradeFinished?.Invoke(UpgradeApplicationResult.Failed_Dead);
				yield break;
			}
		}
		else if (unhealedHealthChange > 0)
		{
			// Unhealed HP gains call BuffMaxHP with different arguments from the plain HP gain
			// above.
			yield return BuffMaxHP(unhealedHealthChange, true, null, false);
		}

		var coreGameManagers = allGameManagers.GetCoreManagers();
		var playerManager = allGameManagers.GetPlayerManager();

		AssertNotDestroyed(DestroyedState.InRemoveList);

		List<CharacterTriggerData> triggers = cardUpgradeState.GetTriggerUpgrades();
		foreach (var trigger in triggers)
		{
			AddNewCharacterTriggerState(trigger, upgradeId, forceCharacterTriggerTooltipsHidden, sourceEquipment);

			// A moon trigger added while its moon phase is already in effect for this room fires
			// at once. Only effect states tagged with this upgradeId are applied.
			if (trigger.GetTrigger() == CharacterTriggerData.Trigger.OnMoonLit && playerManager.CurrentMoonPhaseMatches((int)PlayerManager.MoonPhase.Full, PlayerManager.MoonPhaseModifierMode.Additive, GetCurrentRoomIndex(), coreGameManagers))
			{
				if (TryGetCharacterTriggerEffectStates(CharacterTriggerData.Trigger.OnMoonLit, out var effectStates, upgradeId))
				{
					yield return combatManager.ApplyEffects((List<CardEffectState>)effectStates, GetCurrentRoomIndex(), GetSpawnerCard(), fromPlayedCard: false, sourceRelic: null, selfTarget: this);
				}
			}

			if (trigger.GetTrigger() == CharacterTriggerData.Trigger.OnMoonShade && playerManager.CurrentMoonPhaseMatches((int)PlayerManager.MoonPhase.New, PlayerManager.MoonPhaseModifierMode.Additive, GetCurrentRoomIndex(), coreGameManagers))
			{
				if (TryGetCharacterTriggerEffectStates(CharacterTriggerData.Trigger.OnMoonShade, out var effectStates, upgradeId))
				{
					yield return combatManager.ApplyEffects((List<CardEffectState>)effectStates, GetCurrentRoomIndex(), GetSpawnerCard(), fromPlayedCard: false, sourceRelic: null, selfTarget: this);
				}
			}
		}

		if (cardUpgradeState.GetUnitAbilityUpgrade() != null)
		{
			// The upgrade's ability replaces the current one unless the upgrade opts out and the
			// character already has an ability.
			var doNotReplaceExistingUnitAbility = cardUpgradeState.GetDoNotReplaceExistingUnitAbility() && HasUnitAbility();
			if (!doNotReplaceExistingUnitAbility)
			{
				yield return SetUnitAbility(cardUpgradeState.GetUnitAbilityUpgrade(), sourceEquipment != null);
			}
		}

		if (addRoomStateModifiers)
		{
			List<RoomModifierData> roomModifiers = cardUpgradeState.GetRoomModifierUpgrades();
			foreach (var roomModifier in roomModifiers)
			{
				AddNewCharacterRoomModifierState(roomModifier);
			}
		}

		List<StatusEffectStackData> statusEffectUpgrades = cardUpgradeState.GetStatusEffectUpgrades();
		// Status-effect notifications are suppressed when the upgrade comes from a train room
		// attachment or a hidden trigger.
		AddStatusEffectStacks(statusEffectUpgrades, fromSpawn, true, sourceTrainRoomAttachment == null && !isFromHiddenTrigger, cardUpgradeState.GetSkipDefaultStatusEffectNotifs());

		// Runs triggers that the steps above queued before the UI refresh and the success
		// callback.
		yield return combatManager.RunTriggerQueue();

		// The room UI is refreshed only when size changed and this room is in focus.
		if (sizeDelta != 0 && IsRoomInFocus())
		{
			roomManager.GetRoomUI().OnCharacterSizeChanged();
		}

		UpdateCharacterStateUI();

		if (onUpgradeFinished != null) onUpgradeFinished(UpgradeApplicationResult.Success);
	}

	/// <summary>
	/// Stat reversal uses the highest-tier upgrade in the same family found among the applied
	/// upgrades. Triggers, ability, room modifiers and status effects are taken from the passed
	/// cardUpgradeState.
	/// </summary>
	public IEnumerator RemoveCardUpgrade(CardUpgradeState cardUpgradeState, string upgradeId = "", bool removeRoomStateModifiers = true, TrainRoomAttachmentState sourceTrainRoomAttachment = null)
	{
		CardUpgradeData upgradeData = cardUpgradeState.GetSourceCardUpgradeData();
		CardUpgradeData upgradeToRemove = CardUpgradeHelper.GetCardUpgradeInSameFamilyWithHighestTier(PrimaryStateInformation.appliedCardUpgrades, upgradeData);
		CardUpgradeState upgradeStateToRemove = upgradeToRemove != null
			? CardUpgradeHelper.GetUpgradeStateWithDataId(PrimaryStateInformation.appliedCardUpgrades, upgradeToRemove.GetID())
			: null;
		if (upgradeStateToRemove != null && removeRoomStateModifiers)
		{
			upgradeStateToRemove.ClearRuntimeData();
		}

		int sizeDelta = upgradeStateToRemove != null ? -upgradeStateToRemove.GetAdditionalSize() : 0;
		// A pyre heart never shrinks when an upgrade is removed.
		if (sizeDelta < 0 && IsPyreHeart())
		{
			sizeDelta = 0;
		}
		// When nothing in the family is applied, upgradeStateToRemove is null, List.Remove just
		// returns false, and every delta below is 0.
		PrimaryStateInformation.appliedCardUpgrades.Remove(upgradeStateToRemove);
		PrimaryStateInformation.Size += sizeDelta;
		PrimaryStateInformation.AttackDamage -= upgradeStateToRemove != null ? upgradeStateToRemove.GetAttackDamage() : 0;
		PrimaryStateInformation.AttackDamageAddedFromUpgrades -= upgradeStateToRemove != null ? upgradeStateToRemove.GetAttackDamage() : 0;
		PrimaryStateInformation.AttackDamage = Mathf.Max(PrimaryStateInformation.AttackDamage, AttackDamageFloor);
		PrimaryStateInformation.AttackDamageAddedFromUpgrades = Mathf.Max(PrimaryStateInformation.AttackDamageAddedFromUpgrades, AttackDamageFloor);

		PrimaryStateInformation.EquipmentLimit -= upgradeStateToRemove != null ? upgradeStateToRemove.GetAdditionalEquipmentLimit() : 0;
		PrimaryStateInformation.EquipmentLimit = Mathf.Min(PrimaryStateInformation.EquipmentLimit, CharacterData.MaxEquipment);

		if (GetHealerEffect() != null && !PreviewMode)
		{
			int newHealAmount = GetHealerEffect().GetParamInt() - (upgradeStateToRemove != null ? upgradeStateToRemove.GetAttackDamage() : 0);

			newHealAmount = Mathf.Max(newHealAmount, AttackDamageFloor);
			GetHealerEffect().SetParamInt(newHealAmount);
		}

		// The HP effects are undone with the opposite call: an upgrade that lowered max HP is
		// buffed back and one that raised it is debuffed.
		if (upgradeStateToRemove != null)
		{
			int healthChange = upgradeStateToRemove.GetAdditionalHP();
			if (healthChange < 0)
			{
				yield return BuffMaxHP(Mathf.Abs(healthChange));
			}
			else if (healthChange > 0)
			{
				yield return DebuffMaxHP(healthChange);
			}

			int unhealedHealthChange = upgradeStateToRemove.GetAdditionalUnhealedHP();
			if (unhealedHealthChange < 0)
			{
				yield return BuffMaxHP(Mathf.Abs(unhealedHealthChange), true, null, false);
			}
			else if (unhealedHealthChange > 0)
			{
				yield return DebuffMaxHP(unhealedHealthChange);
			}
		}

		// Passing upgradeId limits removal to triggers added under that id; an empty id removes
		// every trigger of each matching type.
		var uniqueTriggers = cardUpgradeState.GetTriggerUpgrades();
		foreach (var uniqueTrigger in uniqueTriggers)
		{
			yield return RemoveTrigger(uniqueTrigger, upgradeId);
		}

		if (cardUpgradeState.GetUnitAbilityUpgrade() != null)
		{
			yield return RemoveAbility(cardUpgradeState.GetUnitAbilityUpgrade());
		}

		if (removeRoomStateModifiers)
		{
			List<RoomModifierData> roomModifiers = cardUpgradeState.GetRoomModifierUpgrades();
			foreach (var roomModifier in roomModifiers)
			{
				RemoveCharacterRoomModifier(roomModifier);
			}
		}

		List<StatusEffectStackData> statusEffectUpgrades = cardUpgradeState.GetStatusEffectUpgrades();
		RemoveStatusEffectStacks(statusEffectUpgrades, sourceTrainRoomAttachment == null);

		yield break;
	}

	private bool CharacterHasDuality(CharacterState characterState)
	{
		return characterState.GetStatusEffectStacks("duality") > 0;
	}

	private bool IsStatusEffectedByDuality(string statusId)
	{
		return StatusEffectDualityState.IsStatusEffectedByDuality(statusId, statusEffectManager);
	}

	/// <summary>
	/// Recalculates stats from the source character data plus the spawner card's permanent and
	/// temporary modifiers. With no spawner card nothing changes.
	/// </summary>
	private IEnumerator ApplyBasicAbilityModifiers()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);
		if (spawnerCard == null)
			yield break;

		CardStateModifiers modifiers = spawnerCard.GetCardStateModifiers();
		CardStateModifiers temporaryModifiers = spawnerCard.GetTemporaryCardStateModifiers();

		// Attack damage is overwritten with the modified value, but health is applied as a change:
		// base 10 modified to 13 calls BuffMaxHP(3), and modified to 8 calls DebuffMaxHP(2, 1).
		PrimaryStateInformation.AttackDamage = CardStateModifiers.GetUpgradedStatValue(GetSourceCharacterData().GetAttackDamage(), CardStateModifiers.StatType.Damage, modifiers, temporaryModifiers);
		int healthChange = CardStateModifiers.GetUpgradedStatValue(GetSourceCharacterData().GetHealth(), CardStateModifiers.StatType.HP, modifiers, temporaryModifiers) - GetSourceCharacterData().GetHealth();
		if (healthChange < 0)
		{
			yield return DebuffMaxHP(Mathf.Abs(healthChange), 1);
		}
		else if (healthChange > 0)
		{
			yield return BuffMaxHP(healthChange);
		}

		AssertNotDestroyed(DestroyedState.InRemoveList);

		PrimaryStateInformation.Size = CardStateModifiers.GetUpgradedStatValue(GetSourceCharacterData().GetSize(), CardStateModifiers.StatType.Size, false, modifiers, temporaryModifiers);

		PrimaryStateInformation.EquipmentLimit = CardStateModifiers.GetUpgradedStatValue(GetSourceCharacterData().GetEquipmentLimit(), CardStateModifiers.StatType.EquipmentLimit, modifiers, temporaryModifiers);
		// Equipment limit is kept between 1 and CharacterData.MaxEquipment.
		PrimaryStateInformation.EquipmentLimit = Mathf.Clamp(PrimaryStateInformation.EquipmentLimit, 1, CharacterData.MaxEquipment);
	}

	private void SetupRoomModifiers(CharacterData characterData, RoomManager roomManager)
	{
		Log.Info(LogGroups.Gameplay, "Setting up room modifiers");

		AssertNotDestroyed(DestroyedState.InRemoveList);

		// A purified spawner card suppresses the character's own room modifiers; upgrade room
		// modifiers are still added by SetupUpgradeRoomModifiers.
		if (spawnerCard == null || !spawnerCard.IsPurified)
		{
			List<RoomModifierData> roomModifiers = characterData.GetRoomModifiersData();
			foreach (var roomModifier in roomModifiers)
			{
				AddNewCharacterRoomModifierState(roomModifier);
			}
		}
	}

	private void SetupUpgradeRoomModifiers(CharacterData characterData, RoomManager roomManager)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		if (spawnerCard == null)
		{
			return;
		}

		var upgrades = spawnerCard.GetCardStateModifiers().GetCardUpgrades();
		foreach (var upgrade in upgrades)
		{
			var roomModifiers = upgrade.GetRoomModifierUpgrades();
			foreach (var roomModifier in roomModifiers)
			{
				AddNewCharacterRoomModifierState(roomModifier);
			}
		}
	}

	public List<IRoomStateModifier> GetRoomStateModifiers()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		return PrimaryStateInformation.roomStateModifiers;
	}

	/// <summary>
	/// Lazy filter over the live list with no destroyed check. Changing the list while enumerating
	/// makes List's enumerator throw InvalidOperationException.
	/// </summary>
	public IEnumerable<T> GetRoomStateModifiers<T>()
	{
		foreach (IRoomStateModifier item in PrimaryStateInformation.roomStateModifiers)
		{
			if (item is T tItem)
			{
				yield return tItem;
			}
		}
	}

	public bool HasRoomStateModifier<T>()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		foreach (var item in PrimaryStateInformation.roomStateModifiers)
		{
			if (item is T)
			{
				return true;
			}
		}
		return false;
	}

	private void AddNewCharacterRoomModifierState(RoomModifierData roomModifierData)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		// The named type must implement IRoomStateModifier and have a parameterless constructor;
		// it is initialized before it is added and attached.
		var newModifier = Activator.CreateInstance(TypeNameCache.GetType(roomModifierData.GetRoomStateModifierClassName())) as IRoomStateModifier;
		newModifier.Initialize(roomModifierData, saveManager);
		AddNewCharacterRoomModifierState(newModifier);
	}

	public void AddNewCharacterRoomModifierState(IRoomStateModifier newModifier)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		// The modifier is in the list before OnRoomModifierAttachedToOwner runs, so the callback
		// sees itself attached.
		PrimaryStateInformation.roomStateModifiers.Add(newModifier);
		newModifier.OnRoomModifierAttachedToOwner(this);
	}

	private void RemoveCharacterRoomModifier(RoomModifierData roomModifierData)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		// Matches by reference on the data object and removes only the last match, so duplicates
		// from repeated upgrades drop one at a time.
		IRoomStateModifier oldModifier = null;
		foreach (IRoomStateModifier roomStateModifier in PrimaryStateInformation.roomStateModifiers)
		{
			if (roomStateModifier.GetRoomModifierData() == roomModifierData)
			{
				oldModifier = roomStateModifier;
			}
		}
		if (oldModifier != null)
		{
			PrimaryStateInformation.roomStateModifiers.Remove(oldModifier);
		}
	}

	/// <summary>
	/// Does nothing in preview mode, so previews never change the trigger list.
	/// </summary>
	public void AddTrigger(CharacterTriggerData triggerData, string id = "", bool displayIcon = true, bool prepend = false, int tooltipPriority = 0, bool isNoCountModifiersAllowed = false)
	{
		if (PreviewMode)
		{
			return;
		}

		AssertNotDestroyed(DestroyedState.InRemoveList);

		var triggerState = new CharacterTriggerState();
		triggerState.Setup(triggerData, teamType, saveManager, suppressTriggerNotificationOverride: false, isFromEquipment: false);
		triggerState.canDisplayOnCharacter = displayIcon;
		triggerState.tooltipPriority = tooltipPriority;
		triggerState.isNoCountModifiersAllowed = isNoCountModifiersAllowed;
		triggerState.triggerId = id;
		// prepend puts the trigger first, so it is listed ahead of existing ones.
		triggers.Insert(prepend ? 0 : triggers.Count, triggerState);

		// Adding a deathwish trigger makes the room recompute deathwish, if a room manager exists.
		if (roomManager != null && triggerData.GetTrigger() == CharacterTriggerData.Trigger.OnDeathwish)
		{
			roomManager.UpdateDeathwish();
		}
		
		charUI.SetTriggersDirty();
		charUI.RefreshIcons(this);
	}

	public IEnumerator RemoveTrigger(CharacterTriggerData triggerData, string upgradeId = "")
	{
		if (PreviewMode)
		{
			yield break;
		}

		AssertNotDestroyed(DestroyedState.InRemoveList);

		var trigger = triggerData.GetTrigger();
		// Iterating backwards lets RemoveAt run without skipping the next element.
		for (var i = triggers.Count - 1; i >= 0; i--)
		{
			var triggerState = triggers[i];
			if (triggerState.GetTrigger() == trigger && (string.IsNullOrEmpty(upgradeId) || triggerState.triggerId == upgradeId))
			{
				// A deathwish-lost trigger fires once through the combat manager before it is
				// removed.
				if (triggerState.GetTrigger() == CharacterTriggerData.Trigger.OnDeathwishLost)
				{
					yield return combatManager.QueueAndRunTrigger(this, triggerState.GetTrigger(), null, canAttackOrHeal: true, canFireTriggers: true, null, 1, triggerState);
				}
				triggers.RemoveAt(i);
			}
		}

		charUI.SetTriggersDirty();
		charUI.RefreshIcons(this);
	}

	public void RemoveAllTriggers()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		triggers.Clear();
		
		charUI.SetTriggersDirty();
		charUI.RefreshIcons(this);
	}

	public void RemoveTriggersOnRelentlessChange()
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		// Removed backwards for safe RemoveAt; the UI is marked dirty only when something was
		// removed, but icons are always refreshed.
		for (var i = triggers.Count - 1; i >= 0; i--)
		{
			if (triggers[i].GetTriggerData().GetRemoveOnRelentlessChange())
			{
				triggers.RemoveAt(i);
				charUI.SetTriggersDirty();
			}
		}

		charUI.RefreshIcons(this);
	}

	void SetupTriggers(CharacterData characterData)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		// Replaces any earlier trigger list. The ability-common triggers go in first, tagged with
		// the common id, and only when a unit ability and combat manager exist.
		triggers = new List<CharacterTriggerState>();
		var characterTriggers = characterData.GetTriggers();
		if (PrimaryStateInformation.unitAbilityCardData != null && combatManager != null)
		{
			var unitAbilityCommonTriggers = combatManager.GetUnitAbilityCommonData().GetCommonTriggers();
			foreach (var trigger in unitAbilityCommonTriggers)
			{
				AddNewCharacterTriggerState(trigger, combatManager.GetUnitAbilityCommonData().GetCommonId(), false, null, IsPyreHeart());
			}
		}

		// A purified spawner card drops the character's own triggers and keeps only ability-common
		// ones.
		if (spawnerCard == null || !spawnerCard.IsPurified)
		{
			for (int i = 0; i < characterTriggers.Count; i++)
			{
				AddNewCharacterTriggerState(characterTriggers[i]);
			}
		}
	}

	
	/// <summary>
	/// Adds trigger upgrades from the permanent card modifiers, then from the temporary ones; the
	/// local list named triggers hides the field of the same name.
	/// </summary>
	void SetupUpgradeTriggers(CardState spawnerCard)
	{
		AssertNotDestroyed(DestroyedState.InRemoveList);

		if (spawnerCard == null)
		{
			return;
		}

		{
			var upgrades = spawnerCard.GetCardStateModifiers().GetCardUpgrades();
			foreach (var upgrade in upgrades)
			{
				List<CharacterTriggerData> triggers = upgrade.GetTriggerUpgrades();
				foreach (var trigger in triggers)
				{
					AddNewCharacterTriggerState(trigger);
				}
			}
		}

		{
			var upgrades = spawnerCard.GetTemporaryCardStateModifiers().GetCardUpgrades();
			foreach (var upgrade in upgrades)
			{
				List<CharacterTriggerData> triggers = upgrade.GetTriggerUpgrades();
				foreach (var trigger in triggers)
				{
					AddNewCharacterTriggerState(trigger);
				}
			}
		}
	}
}
