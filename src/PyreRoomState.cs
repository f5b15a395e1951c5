#nullable enable

using System.Collections;
using UnityEngine;
using LansaLix;

/// <summary>
/// A RoomState for pyre rooms.
/// </summary>
public sealed class PyreRoomState : RoomState
{
    [Header("Pyre Room State Fields")]
    [SerializeField] private GameObject? _crystalObject = null;
    [SerializeField, AssertNotNull] private VFXData? _pyreDestructionShakeData = null;
    
    /// <summary>
    /// Assigned only in CreatePyreHeart's after-setup callback and cleared in OnDestroy. Until
    /// then, each signal handler returns without effect and TryGetPyreAttack reports false.
    /// </summary>
    private CharacterState? pyreHeart = null;
    /// <summary>
    /// Seeded in Setup and applied to the heart when it is spawned. The attack and gold handlers
    /// later refresh the damage value, but the two HP values keep what Setup read.
    /// </summary>
    private int cachedPyreDamage = 0;
    private int cachedPyreHP = 0;
    private int cachedPyreMaxHP = 0;

    public override bool GetIsPyreRoom()
    {
        return true;
    }

    public CharacterState? GetPyreHeart() => pyreHeart;

    /// <summary>
    /// Removes the three save-manager listeners added in Setup so that signals no longer reach this
    /// destroyed room. It then destroys the heart's game object if it still exists.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (saveManager != null)
        {
            saveManager.pyreAttackChangedSignal.RemoveListener(HandleAttackChanged);
            saveManager.pyreHPChangedSignal.RemoveListener(SynchronizeHP);
            saveManager.goldChangedSignal.RemoveListener(HandleGoldChanged);
        }

        if (pyreHeart != null && pyreHeart.gameObject != null)
        {
            Destroy(pyreHeart.gameObject);
        }
        pyreHeart = null;
    }
    
    /// <summary>
    /// Runs the base setup, seeds the pyre caches from the combat and save managers, and subscribes
    /// to three save signals. The heart itself is spawned later by CreatePyreHeart, which reads
    /// these caches.
    /// </summary>
    public override void Setup(
        ICoreGameManagers coreGameManagers,
        PreferencesManager preferencesManager,
        RoomData roomData,
        RoomUI roomUI,
        SpawnPointUI spawnPointUIPrefab,
        SpawnPointUI trainRoomAttachmentPointUIPrefab,
        GameObject setPlacementPreviewUnselectedPrefab,
        GameObject setPlacementPreviewSelectedPrefab,
        GameObject setTrainRoomAttachmentPlacementPreviewUnselectedPrefab,
        GameObject setTrainRoomAttachmentPlacementPreviewSelectedPrefab
    )
    {
        base.Setup(
            coreGameManagers, 
            preferencesManager, 
            roomData, 
            roomUI, 
            spawnPointUIPrefab, 
            trainRoomAttachmentPointUIPrefab, 
            setPlacementPreviewUnselectedPrefab, 
            setPlacementPreviewSelectedPrefab, 
            setTrainRoomAttachmentPlacementPreviewUnselectedPrefab, 
            setTrainRoomAttachmentPlacementPreviewSelectedPrefab
        );
        
        var combatManager = coreGameManagers.GetCombatManager();
        var saveManager = coreGameManagers.GetSaveManager();
        
        // initialize pyre cached data
        cachedPyreDamage = combatManager.GetModifiedPyreDamage();
        cachedPyreHP = saveManager.GetTowerHP();
        cachedPyreMaxHP = saveManager.GetMaxTowerHP();
             
        // register signals
        saveManager.pyreAttackChangedSignal.AddListener(HandleAttackChanged);
        saveManager.pyreHPChangedSignal.AddListener(SynchronizeHP);
        saveManager.goldChangedSignal.AddListener(HandleGoldChanged);

        // The standalone crystal is shown by default. CreatePyreHeart hides it again when the
        // heart's UI has its own pyre mesh.
        _crystalObject.OrNull()?.SetActive(true);
    }

    /// <summary>
    /// Coroutine that has the monster manager spawn the saved pyre character into this room's front
    /// slot, then hooks the heart's HP and status-effect changes into the combat manager.
    /// </summary>
    public IEnumerator CreatePyreHeart()
    {
        // create crystal on top of the structure
        yield return cachedCoreGameManagers.GetMonsterManager().CreateMonsterState(
            saveManager.GetActiveSavePyreCharacterData(),
            null,
            GetRoomIndex(),
            null,
            SpawnMode.FrontSlot,
            null,
            (character) =>
            {
                // Only a character whose lowercased name contains "pyrehearttest" gets the body
                // color from the pyre heart data. Every other character passes null to
                // SetPyreHeart.
                Color? bodyColor = character.name.ToLower().Contains("pyrehearttest")
                    ? saveManager.GetActiveSavePyreCharacterData().GetPyreHeartData().GetBodyColor()
                    : null;
                character.SetPyreHeart(bodyColor);
            },
            recruitedUnit: false,
            originalCharacterData: null,
            afterCharacterSetup: (character) =>
                {
                    // The heart reference becomes non-null here. The pyreHeart! dereferences after
                    // the yield depend on this callback having run.
                    pyreHeart = character;
                    character.SetAttackDamage(cachedPyreDamage);
                    character.SetHealth(cachedPyreHP, cachedPyreMaxHP);
                    character.UpdateCharacterStateUI();
                });

        // need to listen to damage done to the tower
        pyreHeart!.AddHpChangedListener(cachedCoreGameManagers.GetCombatManager().AttackTower);
        
        // Armor stack changes on the heart reach the combat manager's armor signal through
        // HandlePyreStatusEffectChanged.
        pyreHeart.AddStatusEffectChangedListener(HandlePyreStatusEffectChanged);

        _crystalObject.OrNull()?.SetActive(!pyreHeart.GetCharacterUI().HasPyreMesh());

        // Push out initial signal with combat manager sending it, after initialization
        DispatchPyreArmorSignal(pyreHeart.GetStatusEffectStacks("armor"));
    }

    public IEnumerator ShowPyreDestruction(LansaLix.CameraControls gameCamera, RoomManager roomManager, System.Action? callback)
    {
        // The previous flag is kept so that it is restored after the heart is hidden, instead of
        // being reset to a fixed value.
        var previousAccess = pyreHeart!.SetAllowDestroyedAccess(true);

        // lock when destroying
        yield return roomManager.GetRoomUI().SetSelectedRoom(GetRoomIndex(), fromPlayerInput: false);

        // The death VFX plays only when the heart's source data defines a non-empty one. The wait
        // and shake that follow happen either way.
        if (!pyreHeart!.GetSourceCharacterData().GetDeathVfx().IsEmpty())
        {
            pyreHeart.PlayPyreDeath();
        }

        // wait until damage sequence has progressed in its animation
        yield return CoreUtil.WaitForSecondsOrBreak(_pyreDestructionShakeData!.GetShakeDelay());

        _crystalObject.OrNull()?.SetActive(false);
        pyreHeart.SetVisible(false);
        pyreHeart.SetAllowDestroyedAccess(previousAccess);
        
        // shakey shake
        gameCamera.Shake(saveManager.GetCameraShakeEnabled(), _pyreDestructionShakeData.GetShakeParams());
        // Waits only the remainder after the delay, so the two waits together span the VFX data's
        // duration. For example, a duration of 2 with a delay of 0.5 waits a further 1.5.
        yield return CoreUtil.WaitForSecondsOrBreak(_pyreDestructionShakeData.GetDuration() - _pyreDestructionShakeData.GetShakeDelay());

        // The callback may be null and runs only after both waits.
        callback?.Invoke();
    }

    /// <summary>
    /// Returns the heart's attack after room-manager damage modifiers, when a room manager can be
    /// reached. With no heart, the out value starts at 0, may still pass through those modifiers,
    /// and the method returns false.
    /// </summary>
    public bool TryGetPyreAttack(out int pyreAttack)
    {
        pyreAttack = pyreHeart?.GetAttackDamage() ?? 0;

        var roomManager = AllGameManagers.Instance.OrNull()?.GetCoreManagers().GetRoomManager();
        if (roomManager != null)
        {
            pyreAttack = roomManager.ApplyTowerDamageDealtRoomModifierEffects(pyreAttack);
        }

        return pyreHeart != null;
    }

    private void HandleAttackChanged(int newPyreDamage, int a)
    {
        // update cache reference
        if (pyreHeart)
        {
            // The cache and the heart's attack are recomputed here, as in HandleGoldChanged. The
            // passed values are the displayed attack, which already holds buffs and modifiers, so
            // they are ignored.
            cachedPyreDamage = cachedCoreGameManagers.GetCombatManager().GetModifiedPyreDamage();
            pyreHeart!.SetAttackDamage(cachedPyreDamage);
            pyreHeart!.UpdateCharacterStateUI();
        }
    }
    
    private void SynchronizeHP(SaveManager.PyreHPChangedSignalData data)
    {
        // keep the pyre heart's health in sync
        if (pyreHeart)
        {
            // New HP is clamped to the saved max, and the heart's max is set to the saved max.
            // For example, newHP 90 with max 80 gives 80/80.
            var maxHP = saveManager.GetMaxTowerHP();
            // Raises above the saved maximum are clamped to that maximum, but lower values,
            // including negative ones, pass through unchanged.
            var newHP = Mathf.Min(data.newHP, maxHP);
            pyreHeart!.SetHealth(newHP, maxHP);
            pyreHeart!.UpdateCharacterStateUI();
        }
    }
    
    /// <summary>
    /// Recomputes attack from the combat manager whenever gold changes, without reading the signal
    /// payload. Unlike HandleAttackChanged, it passes true to GetModifiedPyreDamage.
    /// </summary>
    private void HandleGoldChanged(SaveManager.GoldChangedSignalData goldChangedSignalData)
    {
        if (!pyreHeart)
        {
            return;
        }

        cachedPyreDamage = cachedCoreGameManagers.GetCombatManager().GetModifiedPyreDamage(true);
        pyreHeart!.SetAttackDamage(cachedPyreDamage);
        pyreHeart!.UpdateCharacterStateUI();
    }

    private void HandlePyreStatusEffectChanged(string statusId, int count)
    {
        // Only the "armor" status is forwarded. Every other status id is ignored.
        if (statusId == "armor")
        {
            DispatchPyreArmorSignal(count);
        }
    }

    private void DispatchPyreArmorSignal(int count)
    {
        // The null-conditional skips the dispatch when GetCombatManager returns null.
        cachedCoreGameManagers.GetCombatManager()?.pyreArmorChangedSignal.Dispatch(count);
    }
}
