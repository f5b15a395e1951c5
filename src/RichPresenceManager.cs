/*
 * Builds a one-line rich presence status from the current run and pushes it to every registered
 * IRichPresenceReceiver. It registers itself with DepInjector on Start and then reacts as
 * providers arrive. A SaveManager hooks its save, sequence and manual-update signals to
 * UpdatePresence, a ScreenManager triggers a refresh, and receivers are collected into a list.
 * UpdatePresence picks a RichPresenceState from whether gameplay is on screen and how the game
 * sequence changed. SetVisualContent turns that state into localized text in the shared
 * richPresenceData, and NotifyReceivers hands that same object to each receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using TMPro;
using LansaLix;
using LansaLix.Logging;
using Febucci.UI;
using Spine;
using Spine.Unity;

public sealed class RichPresenceManager : MonoBehaviour, IClient, IProvider
{
    #region Runtime
    [SerializeField] private List<StateData> _stateData = new List<StateData>();
    [SerializeField][LocalizedTextKeyAttribute]
    private string oneLineDescriptionKey;

    /// <summary>
    /// Maps each run type to the presence state it shows. Indexing throws KeyNotFoundException for
    /// any RunType not listed here, so a run type must appear here before UpdatePresence meets it.
    /// </summary>
    private static readonly Dictionary<RunType, RichPresenceState> RunTypeToState = new Dictionary<RunType, RichPresenceState>
    {
        [RunType.Class] = RichPresenceState.NormalRun,
        [RunType.Custom] = RichPresenceState.NormalRun,
        [RunType.MalickaChallenge] = RichPresenceState.NormalRun,
        [RunType.Share] = RichPresenceState.CustomChallenge,
        [RunType.Daily] = RichPresenceState.DailyChallenge,
        [RunType.EditorSaveGame] = RichPresenceState.NormalRun,
        [RunType.RegionRun] = RichPresenceState.NormalRun
    };
    private List<IRichPresenceReceiver> richPresenceReceivers = new List<IRichPresenceReceiver>();
    /// <summary>
    /// One instance is reused for every update and handed as the same object to all receivers, so
    /// they see later changes to it.
    /// </summary>
    private RichPresenceData richPresenceData = new RichPresenceData();
    /// <summary>
    /// Built in Initialize from _stateData and null until the first provider arrives;
    /// SetVisualContent depends on it.
    /// </summary>
    private Dictionary<RichPresenceState, StateData> stateDataLookup;
    #endregion    

    #region UnityMethods
    private void Start()
    {
        DepInjector.AddProvider(this);
        DepInjector.AddClient(this);
    }

    private void OnDestroy()
    {
        DepInjector.Remove<RichPresenceManager>(this);
    }
    #endregion

    #region Initialization

    private void Initialize()
    {
        // Dictionary.Add throws on a duplicate State, so each state may appear only once in
        // _stateData. Every state passed to SetVisualContent also needs an entry.
        stateDataLookup = new Dictionary<RichPresenceState, StateData>(_stateData.Count);
        foreach (var state in _stateData)
        {
            stateDataLookup.Add(state.State, state);
        }

        // Default to no run state
        SetVisualContent(RichPresenceState.NoRun);
    }
    #endregion

    #region IClient/IProvider
    public void NewProviderAvailable(IProvider newProvider)
    {
        // Initialization waits for the first provider notification, so the lookup and the default
        // NoRun text exist before any signal can call UpdatePresence.
        if (!initialized)
        {
            initialized = true;
            Initialize();
        }

            
        // When the mapped provider is the SaveManager, this subscribes to its three signals and
        // refreshes at once so the status reflects the current save.
        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            saveManager.saveGameChangedSignal.AddListener(UpdatePresence);
            saveManager.gameSequenceChangedSignal.AddListener(HandleGameSequenceChanged);
            saveManager.manualRichPresenceUpdateSignal.AddListener(UpdatePresence);

            UpdatePresence();
        }

        if (DepInjector.MapProvider(newProvider, ref screenManager))
        {
            UpdatePresence();
        }
            

        // The Contains check keeps a receiver from being added twice if it is announced again.
        if (newProvider is IRichPresenceReceiver rpr && !richPresenceReceivers.Contains(rpr))
        {
            richPresenceReceivers.Add(rpr);
            UpdatePresence();
        }
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
        // Listeners are removed through the saveManager field before that field is passed to
        // UnmapProvider.
        if (removeProvider is SaveManager)
        {
            saveManager.manualRichPresenceUpdateSignal.RemoveListener(UpdatePresence);
            saveManager.gameSequenceChangedSignal.RemoveListener(HandleGameSequenceChanged);
            saveManager.saveGameChangedSignal.RemoveListener(UpdatePresence);
        }

        DepInjector.UnmapProvider(removeProvider, ref saveManager);

        if (removeProvider is IRichPresenceReceiver rpr)
        {
            richPresenceReceivers.Remove(rpr);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
        
    }
    #endregion
    /// <summary>
    /// Forces the NoRun text and resets lastSequence to Initial. The next UpdatePresence during
    /// gameplay then sees a sequence change out of Initial and picks the run type's state again.
    /// </summary>
    public void SetMainMenuState()
    {
        SetVisualContent(RichPresenceState.NoRun);
        lastSequence = SaveData.GameSequence.Initial;
        NotifyReceivers();
    }
    #region UI
    private void HandleGameSequenceChanged(SaveData.GameSequence previousGameSequence)
    {
        UpdatePresence();
    }

    private SaveData.GameSequence lastSequence;
    private SaveManager saveManager;
    private ScreenManager screenManager;
    private void UpdatePresence()
    {
        // Without both managers, or when gameplay is not on screen, the status falls back to
        // NoRun. lastSequence is left untouched in these cases.
        if (saveManager == null || screenManager == null)
        {
            SetVisualContent(RichPresenceState.NoRun);
            NotifyReceivers();
            return;
        }

        var gameScreenActive = screenManager.IsGameplayScreenActive();

        if (!gameScreenActive)
        {
            SetVisualContent(RichPresenceState.NoRun);
            NotifyReceivers();
            return;
        }

        var currentSequence = saveManager.GetGameSequence();
        // Text is rebuilt only when the sequence changes; otherwise receivers are sent the
        // previous content again. Leaving Initial, or moving between other sequences, shows the
        // run type's state (for example, Daily maps to DailyChallenge). Returning to Initial shows
        // NoRun.
        if (currentSequence != lastSequence)
        {
            if (lastSequence == SaveData.GameSequence.Initial)
            {
                SetVisualContent(RunTypeToState[saveManager.GetRunType()]);
            }
            else if (currentSequence == SaveData.GameSequence.Initial)
            {
                SetVisualContent(RichPresenceState.NoRun);
            }
            else
            {
                SetVisualContent(RunTypeToState[saveManager.GetRunType()]);
            }

            lastSequence = currentSequence;
        }

        NotifyReceivers();
    }

    private bool initialized = false;
    private void NotifyReceivers()
    {
        // Any exception from a receiver is swallowed. Because ForEach stops at the throw,
        // receivers after it miss that update.
        try
        {            
            richPresenceReceivers?.ForEach(
                rpr => rpr.UpdatePresence(richPresenceData));
        }
        catch (Exception)
        {
        }
    }

    private void SetVisualContent(RichPresenceState state)
    {
        // Without a SaveManager the distance is -1. With the cap, a distance of 10 becomes 8, so
        // the text shows 9 and uses the key MapRegion_Name9. A distance of -1 shows 0 and uses
        // MapRegion_Name0.
        var distance = saveManager?.GetCurrentDistance() ?? -1;
        // In hardcore mode, a Titan Trial can offset the distance, so it is capped.
        distance = Mathf.Min(distance, 8);

        richPresenceData.state = state;

        // Throws KeyNotFoundException if the state has no StateData entry. DetailsDescription is a
        // format string whose {0} receives the one-based distance and whose {1} receives the
        // localized region name.
        var stateDescription = stateDataLookup[state].StateDescription;
        var detailsDescription = string.Format(stateDataLookup[state].DetailsDescription, (distance + 1).ToString(), $"MapRegion_Name{distance + 1}".Localize());

        // oneLineDescriptionKey localizes to a format string taking the state text as {0} and the
        // details text as {1}.
        richPresenceData.oneLineDescription = string.Format
            (oneLineDescriptionKey.Localize(),
            stateDescription,
            detailsDescription);
    }
    #endregion
    #region RichPresenceData Classes
    public sealed class RichPresenceData
    {
        public RichPresenceState state;
        public string oneLineDescription;
        public override string ToString()
        {
            return JsonUtility.ToJson(this);
        }
    }

    [Serializable]
    public sealed class StateData
    {
        public RichPresenceState State => state;
        [SerializeField]
        private RichPresenceState state;

        /// <summary>
        /// Each property access calls Localize again; nothing is cached.
        /// </summary>
        public string StateDescription => stateDescriptionKey.Localize();
        [SerializeField]
        [LocalizedTextKeyAttribute]
        private string stateDescriptionKey;

        public string DetailsDescription => detailsDescriptionKey.Localize();
        [SerializeField]
        [LocalizedTextKeyAttribute]
        private string detailsDescriptionKey;

        public bool UseLevelLocationGraphic => useLevelLocationGraphic;
        [SerializeField]
        private bool useLevelLocationGraphic = true;
    }

    public enum RichPresenceState
    {
        NoRun,
        NormalRun,
        CustomChallenge,
        DailyChallenge,
        Unknown = 999,
    }
    #endregion
}
