/*
 * Sets up and tears down a battle scenario once the shared managers it depends on have been
 * injected. It registers itself with DepInjector in Start and receives or drops references to the
 * shared managers through NewProviderAvailable and ProviderRemoved. StartNewScenario is a
 * coroutine: it rebuilds the rooms, builds a ScenarioState, prepares cards and energy, waits for
 * deck traits and start-of-scenario relic effects, and then enables the scene managers and starts
 * combat. StopScenario reverses this: it disables those managers, waits for all characters to be
 * removed, and resets cards, statistics and relic listeners. The injected references are used
 * without null checks, so they must be mapped before either coroutine runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix.Logging;

public sealed class ScenarioManager : MonoBehaviour, IProvider, IClient {
    
    [SerializeField] private HeroManager heroManager;
    [SerializeField] private MonsterManager monsterManager;
    [SerializeField] private CardManager cardManager;
    [SerializeField] private RoomManager roomManager;
    [SerializeField] private CombatManager combatManager;
    [SerializeField] private RoomUI roomUI;

    private AllGameManagers allGameManagers;
    private ScenarioData scenarioData;
    private ScenarioState scenarioState;
    private SaveManager saveManager;
    private RelicManager relicManager;
    private PlayerManager playerManager;
    private CardStatistics cardStatistics;

    private void Start() {
        // Registering as a provider is what leads to NewProviderAvailable calls that fill the
        // injected fields below.
        DepInjector.AddProvider(this);
    }

    private void OnDestroy() {
        DepInjector.Remove(this);
    }

    public void NewProviderAvailable(IProvider provider) {
        // Each call passes the same provider for a different field, so one provider can supply
        // several of these references.
        DepInjector.MapProvider(provider, ref allGameManagers);
        DepInjector.MapProvider(provider, ref saveManager);
        DepInjector.MapProvider(provider, ref relicManager);
        DepInjector.MapProvider(provider, ref playerManager);
        DepInjector.MapProvider(provider, ref cardStatistics);
    }

    public void ProviderRemoved(IProvider removeProvider) {
        DepInjector.UnmapProvider(removeProvider, ref allGameManagers);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref relicManager);
        DepInjector.UnmapProvider(removeProvider, ref playerManager);
        DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
    }

    public void NewProviderFullyInstalled(IProvider provider) { }

    public void SetupWithoutScenario() {
        Log.Info(LogGroups.Gameplay, "Running ScenarioManager.SetupWithoutScenario");
        SetupRooms();
        roomManager.InitializeRoomSelection();
    }

    /// <summary>
    /// The yields must finish in order: deck traits and relic effects are applied before the
    /// managers are enabled and combat starts.
    /// </summary>
    public IEnumerator StartNewScenario(ScenarioData data) {
        Log.Info(LogGroups.Gameplay, "Starting new scenario " + data.GetBattleName());
        scenarioData = data;

        SetupRooms();

        // The constructor resets the spawn pattern and rolls treasure units, but blessings and
        // energy are applied later by scenarioState.Start.
        scenarioState = new ScenarioState(scenarioData, saveManager);
        saveManager.CacheDeckState();

        cardManager.SetupCards();
        roomManager.InitializeRoomSelection();
        // Passes the currently held amount to RemoveEnergy before the scenario's starting energy
        // is added at the Start call below.
        playerManager.RemoveEnergy(playerManager.GetEnergy());
        yield return cardManager.ApplyInitialDeckTraits();

        saveManager.GeneratePostBattleRewards(data);

        scenarioState.Start(scenarioData, heroManager, playerManager, saveManager);

        yield return relicManager.ApplyTimingRelicEffects<ITurnPhaseStartOfScenarioRelicEffect>();

        cardManager.enabled = true;
        roomManager.enabled = true;
        monsterManager.enabled = true;
        heroManager.enabled = true;
        combatManager.StartCombat(data);

    }

    /// <summary>
    /// Rebuilds the room list from scratch, adding the default train before clearing the old rooms.
    /// </summary>
    private void SetupRooms() {

        roomManager.AddTrain(saveManager.GetDefaultTrainData());

        // Walks from the last index down to 0, so removing a room does not shift the indices still
        // to be visited.
        for (int i = roomManager.GetNumRooms() - 1; i >= 0; i--) {
            roomManager.RemoveEmptyRoom(i);
        }

        // Always adds four rooms. Slots 0 to 2 come from the saved current room data, and for i ==
        // 3 the saved data is replaced by the default train's pyre room.
        for (int i = 0; i < 4; i++) {
            RoomData roomData = saveManager.GetCurrentRoomData(i);

            if (i == 3) {
                roomData = saveManager.GetDefaultTrainData().GetPyreRoom();
            }

            roomManager.AddRoom(roomData);
        }
    }

    public IEnumerator StopScenario() {

        Log.Info(LogGroups.Gameplay, "Stopping scenario");

        // The managers are disabled before the yields below, so they stay off while characters are
        // removed.
        cardManager.enabled = false;
        roomManager.enabled = false;
        monsterManager.enabled = false;
        heroManager.enabled = false;

        // Heroes are removed completely before monster removal starts.
        yield return heroManager.RemoveAllCharactersAtScenarioEnd();
        yield return monsterManager.RemoveAllCharactersAtScenarioEnd();

        roomUI.ClearSelectedRoom();

        cardManager.OnScenarioCompleteReset();
        cardManager.UpdatePersistentEffects();
        cardStatistics.OnBattleEnd();
        // Dispatches the relic-added signal with an empty list for the heroes team.
        RelicManager.RelicAdded.Dispatch(new List<RelicState>(), null, Team.Type.Heroes, false);
    }
}
