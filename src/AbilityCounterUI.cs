/*
 * Shows a count of monsters whose ability is available, and moves the camera to the room nearest
 * the selected one that holds such a monster. The managers arrive through DepInjector's client
 * callbacks. Mapping the monster or combat manager also subscribes to its character or combat
 * signals. Each of those events ends in RefreshUI, which recomputes the count and whether the
 * object is active. OnDestroy undoes the registration and the subscriptions for whichever managers
 * were mapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using LansaLix;

public sealed class AbilityCounterUI : MonoBehaviour, IClient, ICharacterNotifications
{
    /// <summary>
    /// Written only while the counter is shown, so it keeps its last number while hidden.
    /// </summary>
    [SerializeField] TMP_Text countLabel;
    [SerializeField, AssertNotNull] private LansaLix.GameUISelectableButton button;
    public LansaLix.GameUISelectableButton Button => button;

    /// <summary>
    /// Each manager stays null until a matching provider is mapped. RefreshUI hides the counter
    /// while monsterManager, combatManager or saveManager is missing; roomManager is needed only
    /// for the camera move.
    /// </summary>
    private MonsterManager monsterManager;
    private CombatManager combatManager;
    private RoomManager roomManager;
    private SaveManager saveManager;
    
    #region Unity Functions

    private void Start()
    {
        DepInjector.AddClient(this);
        // With no managers mapped yet this deactivates the object, and a later signal or character
        // notification refreshes it again.
        RefreshUI();
    }

    private void OnDestroy()
    {
        DepInjector.Remove(this);

        // Null-conditional calls, because a manager may never have been mapped before destruction.
        monsterManager?.RemoveCharactersNotification(this);

        combatManager?.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
        combatManager?.characterAbilityChangedSignal.RemoveListener(HandleUnitAbilityChangedSignal);
        combatManager?.characterAbilityAvailableSignal.RemoveListener(HandleUnitAbilityChangedSignal);
        combatManager?.characterAbilityUnavailableSignal.RemoveListener(HandleUnitAbilityChangedSignal);
    }

    #endregion

    #region IClient Implementation

    public void NewProviderAvailable(IProvider newProvider)
    {
        // Listeners are attached only when MapProvider reports that this provider was taken as the
        // manager.
        if (DepInjector.MapProvider(newProvider, ref monsterManager))
        {
            monsterManager.AddCharactersNotification(this);
        }

        if (DepInjector.MapProvider(newProvider, ref combatManager))
        {
            combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
            // The changed, available and unavailable signals all go to one handler, since any of
            // them can change the count.
            combatManager.characterAbilityChangedSignal.AddListener(HandleUnitAbilityChangedSignal);
            combatManager.characterAbilityAvailableSignal.AddListener(HandleUnitAbilityChangedSignal);
            combatManager.characterAbilityUnavailableSignal.AddListener(HandleUnitAbilityChangedSignal);
        }
        DepInjector.MapProvider(newProvider, ref roomManager);
        DepInjector.MapProvider(newProvider, ref saveManager);
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {

    }

    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref monsterManager);
        DepInjector.UnmapProvider(removeProvider, ref combatManager);
        DepInjector.UnmapProvider(removeProvider, ref roomManager);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
    }

    #endregion


    #region UI Internal Funcions

    private void RefreshUI()
    {
        if (monsterManager == null || combatManager == null || saveManager == null)
        {
            gameObject.SetActive(false);
            return;
        }
        
        // In preview mode the counter is left exactly as it was, neither shown nor hidden.
        if (saveManager.PreviewMode)
        {
            return;
        }

        var count = monsterManager.GetNumCharactersWithAvailableAbility(false, false);
        // Example: in MonsterTurn outside placement with 3 such monsters, the label reads 3 and
        // the object is active. With 0, or in any other phase, the object is deactivated and the
        // label is not touched.
        bool shouldShow = !combatManager.IsPlacementPhase &&
                          combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn && 
                          count > 0;
        if (shouldShow)
        {
            countLabel.SetTextSafe(count.ToString());
        }

        gameObject.SetActive(shouldShow);
    }

    #endregion
    
    #region Event handlers

    void HandleCombatPhaseSignal(CombatManager.Phase newPhase)
    {
        // The new phase is ignored; RefreshUI reads the phase from combatManager.
        RefreshUI();
    }    
    
    void HandleUnitAbilityChangedSignal(CharacterState characterStateAbilityChanged)
    {
        RefreshUI();
    }
    
    #endregion
    
    #region ICharacterNotifications Implementation

    public System.Collections.IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
    {
        // Refreshes at once and ends, so the routine finishes in its first step.
        RefreshUI();
        yield break;
    }


    public System.Collections.IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
    {
        RefreshUI();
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

    #endregion

    #region Camera movement
    public void MoveCameraToNearestAbilityUnit()
    {
        // A new camera move starts only when none is running, so repeated calls don't stack moves.
        if (moveCameraToRoomCoroutine == null || !moveCameraToRoomCoroutine.IsRunning())
        {
            moveCameraToRoomCoroutine = LansaLix.CoroutineControllerExtensions.StartCoroutineController(this, MoveCameraToNearestAbilityUnitCoroutine());
        }
    }

    /// <summary>
    /// Handle of the running camera move, checked before starting another.
    /// </summary>
    LansaLix.CoroutineController moveCameraToRoomCoroutine;
    private IEnumerator MoveCameraToNearestAbilityUnitCoroutine()
    {
        if (monsterManager == null)
        {
            yield break;
        }
        if (roomManager == null)
        {
            yield break;
        }

        // The pooled list is handed back when the using block ends.
        using (LansaLix.GenericPools.GetList<CharacterState>(out var characters))
        {
            monsterManager.CollectCharactersWithAvailableAbility(characters, false, false);
            var currentRoom = roomManager.CurrentSelectedRoom;
            int nearestRoom = -1;
            foreach (var character in characters)
            {
                // remainingMovement holds the character's room index; a negative value is skipped.
                int remainingMovement = character.GetCurrentRoomIndex();
                if (remainingMovement >= 0)
                {
                    // Keeps the room closest to the selected room, and on a tie the first one
                    // found stays. Example: with room 2 selected and characters in rooms 5, 0, 3,
                    // the distances are 3, 2, 1, so room 3 wins.
                    if (nearestRoom < 0 || Math.Abs(remainingMovement - currentRoom) < Math.Abs(nearestRoom - currentRoom))
                    {
                        nearestRoom = remainingMovement;
                    }
                }
            }

            if (nearestRoom >= 0)
            {
                // The coroutine yields what SetSelectedRoom returns, so it stays running until
                // that yield completes, which blocks another move meanwhile.
                yield return roomManager.GetRoomUI().SetSelectedRoom(nearestRoom, false);
            }
        }
    }
    #endregion
}
