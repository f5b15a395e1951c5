/*
 * Routes game audio requests to the CoreAudioSystem on the same object and filters them first.
 * Preview mode drops most sound effects, undo and restart-battle modes ignore music changes, and
 * open sound gates suppress repeated cue names. Start registers the component with DepInjector and
 * connects the static and input signals to private handlers, and OnDestroy disconnects the same
 * set. The preferences and save managers arrive later through NewProviderAvailable, so the public
 * play and music methods depend on that mapping having happened. Random battle music comes from a
 * shuffle bucket, so every configured entry plays once before any repeats.
 */
using System.Collections.Generic;
using Malee;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using UnityEngine;

public class SoundManager : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Next sound gate ID to hand out. It starts at zero and is only ever incremented, so IDs are
    /// not handed out twice in normal use.
    /// </summary>
    private int _currentSoundGateId;
    /// <summary>
    /// Returned instead of a gate ID in preview mode, and ReleaseIgnoreDuplicateCuesHandle does
    /// nothing when given it.
    /// </summary>
    public static readonly int INVALID_SOUND_GATE = -1;
    [SerializeField]
    private List<BattleMusicTrack> battleMusicTracks = new List<BattleMusicTrack>();
    /// <summary>
    /// Shuffle bucket for PlayBattleMusic. It is refilled with every entry of battleMusicTracks
    /// when empty and loses one random pick per call.
    /// </summary>
    private List<BattleMusicTrack> battleMusicTrackRandomBucket = new List<BattleMusicTrack>();
    /// <summary>
    /// Boss tracks are never drawn at random; they are reached only by name through the override in
    /// PlayBattleMusic.
    /// </summary>
    [SerializeField]
    private List<BattleMusicTrack> bossBattleMusicTracks = new List<BattleMusicTrack>();
    private CoreAudioSystem audioSystem;
    /// <summary>
    /// Cue names already played while at least one gate is open. The list is cleared when the last
    /// gate is released or on ResetDuplicateIgnore.
    /// </summary>
    private List<string> playedSoundCues = new List<string>();
    /// <summary>
    /// Open gate IDs. Duplicate suppression is active whenever this set is non-empty, no matter
    /// which caller opened which gate.
    /// </summary>
    private HashSet<int> existingSoundGates = new HashSet<int>();
    public static Signal<string> BattleMusicChanged = new Signal<string>();
    private PreferencesManager preferencesManager;
    private SaveManager saveManager;
    /// <summary>
    /// These static signals let other code trigger audio without holding a reference to this
    /// component. Each one is connected to a handler in Start, so dispatches made before Start or
    /// after OnDestroy are not handled here.
    /// </summary>
    public static Signal<string> PlaySfxSignal = new Signal<string>();
    public static Signal<string, AudioSfxPriority> PlaySfxPrioritySignal = new Signal<string, AudioSfxPriority>();
    public static Signal<string, CoreSoundEffectData> PlaySfxDataSignal = new Signal<string, CoreSoundEffectData>();
    public static Signal<string> PlayMusicStingerSignal = new Signal<string>();
    public static Signal<IGameUIComponent> PlayButtonActivatedSfxSignal = new Signal<IGameUIComponent>();
    public static Signal<string> PlaySfxTagSignal = new Signal<string>();
    public static Signal<string> StopSfxTagSignal = new Signal<string>();
    public static Signal<float> StopMusicSignal = new Signal<float>();
    public static CoreSymbolTable<ButtonAudioType> controlSymbolTable =
        new CoreSymbolTable<ButtonAudioType>();
    private bool ignoreDuplicateCues
    {
        get { return existingSoundGates.Count > 0; }
    }

    /// <summary>
    /// Localized name of the track last started by PlayBattleMusic, or null after a StopMusic that
    /// went through. PlayMusic does not update it.
    /// </summary>
    public string currentTrackName { get; private set; }

    private void Start()
    {
        // The audio system must be on the same GameObject. If it is missing, the problem is logged
        // here rather than at the first play call.
        audioSystem = GetComponent<CoreAudioSystem>();
        if (audioSystem == null)
        {
            Log.Error(LogGroups.Audio,
                "Missing CoreAudioSystem component on sound manager. Audio will fail to function.");
        }

        DepInjector.AddProvider(this);
        UISignals.GameUITriggered.AddListener(OnGameUITriggered);
        CoreSignals.ControlMappingTriggered.AddListener(OnInputMappingSignaled);
        CoreSignals.DamageAppliedPlaySound.AddListener(OnDamageApplied);

        PlaySfxSignal.AddListener(PlaySfxForget);
        // This resolves to the two-parameter PlaySfxForget overload, which matches the signal's
        // string and priority arguments.
        PlaySfxPrioritySignal.AddListener(PlaySfxForget);
        PlaySfxDataSignal.AddListener(PlaySfxDataForget);
        PlayButtonActivatedSfxSignal.AddListener(PlayButtonActivatedSfx);
        PlayMusicStingerSignal.AddListener(PlayMusicStingerForget);
        PlaySfxTagSignal.AddListener(PlayAllSfxByTag);
        StopSfxTagSignal.AddListener(StopAllSfxByTag);
        StopMusicSignal.AddListener(StopMusic);
    }

    private void OnDestroy()
    {
        DepInjector.Remove<SoundManager>(this);

        // The null-conditional is needed because preferencesManager stays null if no matching
        // provider was ever mapped.
        preferencesManager?.audioPreferencesChanged.RemoveListener(HandleAudioPreferencesChanged);
        UISignals.GameUITriggered.RemoveListener(OnGameUITriggered);
        CoreSignals.ControlMappingTriggered.RemoveListener(OnInputMappingSignaled);
        CoreSignals.DamageAppliedPlaySound.RemoveListener(OnDamageApplied);

        PlaySfxSignal.RemoveListener(PlaySfxForget);
        PlaySfxPrioritySignal.RemoveListener(PlaySfxForget);
        PlaySfxDataSignal.RemoveListener(PlaySfxDataForget);
        PlayButtonActivatedSfxSignal.RemoveListener(PlayButtonActivatedSfx);
        PlayMusicStingerSignal.RemoveListener(PlayMusicStingerForget);
        PlaySfxTagSignal.RemoveListener(PlayAllSfxByTag);
        StopSfxTagSignal.RemoveListener(StopAllSfxByTag);
        StopMusicSignal.RemoveListener(StopMusic);
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        // When the preferences manager is mapped, the handler subscribes to later changes and
        // applies the current settings at once. This sets the volumes before any change event
        // fires.
        if (DepInjector.MapProvider(newProvider, ref preferencesManager))
        {
            preferencesManager.audioPreferencesChanged.AddListener(HandleAudioPreferencesChanged);
            HandleAudioPreferencesChanged(preferencesManager.AudioSettings);
        }

        DepInjector.MapProvider(newProvider, ref saveManager);
    }

    public void NewProviderFullyInstalled(IProvider provider)
    {
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
    }

    /// <summary>
    /// Returns an empty AudioHandle when the cue is dropped. That happens in preview mode, when a
    /// gate is open and the cue has already played, or when a music effect is requested while music
    /// is muted or at zero volume. The cue is recorded only after the mute check, so a stinger
    /// dropped for muted music does not block a later play of the same cue under the same gate.
    /// </summary>
    public AudioHandle PlaySfx(string cueName,
        AudioSfxPriority priority = AudioSfxPriority.Normal,
        bool isMusicEffect = false, float fadeInSeconds = 0.0f)
    {
        if (saveManager.PreviewMode)
        {
            return new AudioHandle();
        }

        if (ignoreDuplicateCues)
        {
            if (playedSoundCues.Contains(cueName))
            {
                return new AudioHandle();
            }
        }

        if (isMusicEffect)
        {
            if (preferencesManager.MusicAudioMuted
                || Mathf.Approximately(preferencesManager.MusicAudioVolume, 0))
            {
                return new AudioHandle();
            }
        }

        if (ignoreDuplicateCues)
        {
            // Example: with gate 0 open, the first "Hit" plays and is recorded, and a second "Hit"
            // returns an empty handle until the gate is released.
            playedSoundCues.Add(cueName);
        }

        return audioSystem.PlaySfx(cueName, priority, isMusicEffect, fadeInSeconds);
    }

    /// <summary>
    /// Applies the same preview and duplicate gating as the other overload but skips the music-mute
    /// check. It passes Normal priority and non-music to the audio system.
    /// </summary>
    public void PlaySfx(string cueName, CoreSoundEffectData soundData, float fadeInSeconds = 0.0f)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        if (ignoreDuplicateCues)
        {
            if (playedSoundCues.Contains(cueName))
            {
                return;
            }
        }

        if (ignoreDuplicateCues)
        {
            playedSoundCues.Add(cueName);
        }

        audioSystem.PlaySfx(cueName, soundData, AudioSfxPriority.Normal, false,
            fadeInSeconds);
    }

    public void StopSfx(AudioHandle handle)
    {
        audioSystem.StopSfx(handle, 0.1f);
    }

    /// <summary>
    /// Suppressed in preview mode like PlaySfx but not subject to sound gates. StopAllSfxByTag has
    /// no preview check.
    /// </summary>
    public void PlayAllSfxByTag(string tagName)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        audioSystem.PlayAllSfxByTag(tagName);
    }

    public void StopAllSfxByTag(string tagName)
    {
        audioSystem.StopAllSfxByTag(tagName, 0.1f);
    }

    public void SetSfxVolume(AudioHandle sfxHandle, float volumeZeroToOne)
    {
        audioSystem.SetSfxVolume(sfxHandle, volumeZeroToOne);
    }

    public void SetSfxPaused(bool paused)
    {
        audioSystem.SetSfxPaused(paused);
    }

    public bool IsSfxPaused()
    {
        return audioSystem.IsSfxPaused();
    }

    public string GetCurrentMusicTrackName()
    {
        return audioSystem.GetCurrentMusicTrackName();
    }

    /// <summary>
    /// Ignored while undoing or in restart-battle mode, which leaves the current music untouched.
    /// PlayBattleMusic and StopMusic use the same guard.
    /// </summary>
    public void PlayMusic(string trackName, float crossfadeTimeSeconds = 0.0f,
        float scheduledTimeToPlay = 0.0f)
    {
        if (saveManager.UndoMode == UndoMode.Undo || saveManager.IsInRestartBattleMode)
        {
            return;
        }
        audioSystem.PlayMusic(trackName, crossfadeTimeSeconds, scheduledTimeToPlay);
    }

    /// <summary>
    /// A non-empty trackNameOverride plays that track, searching regular tracks and then boss
    /// tracks; otherwise a track is drawn from the shuffle bucket. Example: with tracks A, B and C,
    /// drawing B leaves A and C, the next two draws empty the bucket, and the call after that
    /// refills all three. An override neither draws from nor refills the bucket.
    /// </summary>
    public void PlayBattleMusic(float crossfadeTimeSeconds = 0.0f, string trackNameOverride = null)
    {
        if (saveManager.UndoMode == UndoMode.Undo || saveManager.IsInRestartBattleMode)
        {
            return;
        }
        BattleMusicTrack trackToPlay;
        if (!string.IsNullOrEmpty(trackNameOverride))
        {
            trackToPlay = GetBattleMusicTrack(trackNameOverride);
        }
        else
        {
            if (battleMusicTrackRandomBucket.Count == 0)
            {
                battleMusicTrackRandomBucket.AddRange(battleMusicTracks);
            }

            trackToPlay =
                battleMusicTrackRandomBucket[
                    RandomManager.Range(0, battleMusicTrackRandomBucket.Count, RngId.NonDeterministic)];

            battleMusicTrackRandomBucket.Remove(trackToPlay);
        }

        // The audio system receives trackNameData, while the stored name and the signal carry the
        // localized display key.
        audioSystem.PlayMusic(trackToPlay.trackNameData, crossfadeTimeSeconds,
            0.0f);
        currentTrackName = trackToPlay.publicTrackNameKey.Localize();
        BattleMusicChanged.Dispatch(trackToPlay.publicTrackNameKey.Localize());
    }

    /// <summary>
    /// Also reached from StopMusicSignal, where the undo and restart guard applies as well.
    /// currentTrackName is cleared only when the stop actually goes through.
    /// </summary>
    public void StopMusic(float stopTimeSeconds = 0.25f)
    {
        if (saveManager.UndoMode == UndoMode.Undo || saveManager.IsInRestartBattleMode)
        {
            return;
        }
        audioSystem.StopMusic(stopTimeSeconds);
        currentTrackName = null;
    }

    public void TransitionToSnapshot(string snapshotNameForCurrentMusic,
        float overrideTransitionTime = float.MinValue)
    {
        audioSystem.TransitionToSnapshot(snapshotNameForCurrentMusic, overrideTransitionTime);
    }

    /// <summary>
    /// Drops every open gate and the played list at once, which ends suppression even for callers
    /// still holding gate IDs. Releasing those IDs later removes nothing.
    /// </summary>
    public void ResetDuplicateIgnore()
    {
        existingSoundGates.Clear();
        playedSoundCues.Clear();
    }

    /// <summary>
    /// Opens a gate and returns its ID, which the caller must pass back to
    /// ReleaseIgnoreDuplicateCuesHandle. Gates overlap: with gates 0 and 1 open, releasing 0 keeps
    /// duplicates blocked, and releasing 1 then clears the played list.
    /// </summary>
    public int IgnoreDuplicateSoundCues()
    {
        if (saveManager.PreviewMode)
        {
            return INVALID_SOUND_GATE;
        }

        int handle = _currentSoundGateId;
        existingSoundGates.Add(handle);
        _currentSoundGateId++;
        return handle;
    }

    public void ReleaseIgnoreDuplicateCuesHandle(int soundGateId)
    {
        if (soundGateId == INVALID_SOUND_GATE)
        {
            return;
        }

        existingSoundGates.Remove(soundGateId);

        // History is forgotten only when the last gate closes, so cues blocked under one gate stay
        // blocked while another gate remains open.
        if (!ignoreDuplicateCues)
        {
            playedSoundCues.Clear();
        }
    }

    public void DebugFillListOfPlayingSfx(List<string> listToFill)
    {
        audioSystem.DebugFillListOfPlayingSfx(listToFill);
    }

    /// <summary>
    /// Multiplies each channel volume by the global volume. Example with the defaults: global 0.7,
    /// sfx 1.0 and music 1.0 give 0.7 for both; muting music makes music 0 while sfx stays 0.7.
    /// Global mute, or mutedInBackground while the application lacks focus, forces both to 0.
    /// </summary>
    private void HandleAudioPreferencesChanged(GameAudioSettings settings)
    {
        float globalVolume = settings.globalMuted
                             || (settings.mutedInBackground && !Application.isFocused) ? 0.0f :
            settings.globalVolume;
        float sfxVolume = (settings.sfxMuted ? 0f : settings.sfxVolume) * globalVolume;
        float musicVolume = (settings.musicMuted ? 0f : settings.musicVolume) * globalVolume;

        audioSystem.SetSfxVolume(sfxVolume);
        audioSystem.SetMusicVolume(musicVolume);
    }

    /// <summary>
    /// Reapplies preferences on every focus change because the background-mute rule reads
    /// Application.isFocused. It is skipped until the preferences manager is mapped.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (preferencesManager != null)
        {
            HandleAudioPreferencesChanged(preferencesManager.AudioSettings);
        }
    }

    /// <summary>
    /// Calls the audio system directly, so this cue ignores preview mode and sound gates. Only
    /// Poison damage has a sound; other damage types do nothing.
    /// </summary>
    private void OnDamageApplied(Damage.Type damageType)
    {
        switch (damageType)
        {
            case Damage.Type.Poison:
                audioSystem.PlaySfx("Combat_Debuff");
                break;
        }
    }

    /// <summary>
    /// Signal handlers discard the returned handle, so these sounds cannot be stopped or adjusted
    /// individually.
    /// </summary>
    private void PlaySfxForget(string cueName)
    {
        PlaySfx(cueName);
    }

    private void PlaySfxForget(string cueName, AudioSfxPriority priority = AudioSfxPriority.Normal)
    {
        PlaySfx(cueName, priority);
    }

    private void PlaySfxDataForget(string cueName, CoreSoundEffectData soundEffectData)
    {
        PlaySfx(cueName, soundEffectData);
    }

    /// <summary>
    /// Stingers take the music-effect path, so they are silenced when music is muted or its volume
    /// is zero.
    /// </summary>
    private void PlayMusicStingerForget(string cueName)
    {
        PlaySfx(cueName, isMusicEffect: true);
    }

    /// <summary>
    /// Regular tracks are searched first, so a name present in both lists resolves to the regular
    /// entry. An unknown name logs a warning and returns a default track whose string fields are
    /// null.
    /// </summary>
    private BattleMusicTrack GetBattleMusicTrack(string trackNameData)
    {
        for (int i = 0; i < battleMusicTracks.Count; i++)
        {
            if (battleMusicTracks[i].trackNameData == trackNameData)
            {
                return battleMusicTracks[i];
            }
        }

        for (int i = 0; i < bossBattleMusicTracks.Count; i++)
        {
            if (bossBattleMusicTracks[i].trackNameData == trackNameData)
            {
                return bossBattleMusicTracks[i];
            }
        }

        LansaLix.Logging.Log.Warning(LogGroups.Audio,
            $"Could not find Battle track with name data: {trackNameData}");
        return new BattleMusicTrack();
    }

    private void OnGameUITriggered(CoreInputControlMapping mapping, IGameUIComponent component)
    {
        // Only the mapping with ID 3 triggers a highlight sound; other UI mappings are ignored
        // here.
        if (mapping.GetID() == 3u)
        {
            PlayOnHighlighted(component.GetButtonHighlightedAudioType());
        }
    }

    private void OnInputMappingSignaled(CoreInputControlMapping mapping)
    {
        // The mapping with ID 38 toggles global mute through the preferences manager and does
        // nothing before that manager is mapped.
        if (mapping.GetID() == 38u)
        {
            if (preferencesManager != null)
            {
                preferencesManager.GlobalAudioMuted = !preferencesManager.GlobalAudioMuted;
            }
        }
    }

    /// <summary>
    /// Maps the button types onto four highlight cues; NONE and any unlisted value play nothing.
    /// These UI cues bypass preview mode and sound gates.
    /// </summary>
    private void PlayOnHighlighted(ButtonAudioType audioType)
    {
        switch (audioType)
        {
            case ButtonAudioType.Normal:
            case ButtonAudioType.Cancel:
            case ButtonAudioType.HUD:
            case ButtonAudioType.Merchant:
            case ButtonAudioType.Custom:
                audioSystem.PlaySfx("UI_HighlightNormal");
                break;
            case ButtonAudioType.Light:
            case ButtonAudioType.CancelLight:
                audioSystem.PlaySfx("UI_HighlightLight");
                break;
            case ButtonAudioType.VeryLight:
            case ButtonAudioType.CancelVeryLight:
                audioSystem.PlaySfx("UI_HighlightVeryLight");
                break;
            case ButtonAudioType.Heavy:
            case ButtonAudioType.Start:
            case ButtonAudioType.VeryHeavy:
            case ButtonAudioType.CancelHeavy:
                audioSystem.PlaySfx("UI_HighlightHeavy");
                break;
        }
    }

    private void PlayButtonActivatedSfx(IGameUIComponent component)
    {
        if (component == null) return;
        PlayOnSelected(component.GetButtonSelectedAudioType(),
            component.GetButtonSelectedCustomTrigger());
    }

    /// <summary>
    /// Unlike highlighting, each type has its own click cue. Custom plays the trigger name supplied
    /// by the component, and Start picks a separate cue when IsSwitchBuild reports true.
    /// </summary>
    private void PlayOnSelected(ButtonAudioType audioType, string customTriggerName)
    {
        switch (audioType)
        {
            case ButtonAudioType.VeryLight:
                audioSystem.PlaySfx("UI_ClickVeryLight");
                break;
            case ButtonAudioType.Light:
                audioSystem.PlaySfx("UI_ClickLight");
                break;
            case ButtonAudioType.Normal:
                audioSystem.PlaySfx("UI_Click");
                break;
            case ButtonAudioType.Heavy:
                audioSystem.PlaySfx("UI_ClickHeavy");
                break;
            case ButtonAudioType.VeryHeavy:
                audioSystem.PlaySfx("UI_ClickVeryHeavy");
                break;
            case ButtonAudioType.Start:
                audioSystem.PlaySfx(
                    CoreUtil.IsSwitchBuild() ? "UI_StartGame_PlatformSwitch" : "UI_StartGame");
                break;
            case ButtonAudioType.CancelVeryLight:
                audioSystem.PlaySfx("UI_CancelVeryLight");
                break;
            case ButtonAudioType.CancelLight:
                audioSystem.PlaySfx("UI_CancelLight");
                break;
            case ButtonAudioType.Cancel:
                audioSystem.PlaySfx("UI_Cancel");
                break;
            case ButtonAudioType.CancelHeavy:
                audioSystem.PlaySfx("UI_CancelHeavy");
                break;
            case ButtonAudioType.HUD:
                audioSystem.PlaySfx("UI_PlayButtonSelected_HUD");
                break;
            case ButtonAudioType.Merchant:
                audioSystem.PlaySfx("UI_Purchase");
                break;
            case ButtonAudioType.Custom:
                audioSystem.PlaySfx(customTriggerName);
                break;
        }
    }

    /// <summary>
    /// Each member has an explicit value, so its number stays fixed regardless of declaration
    /// order.
    /// </summary>
    public enum ButtonAudioType
    {
        NONE = 0,

        Normal = 1,
        Heavy = 2,
        Cancel = 3,

        Start = 4,
        HUD = 5,
        Merchant = 6,
        Custom = 7,

        Light = 8,
        VeryLight = 9,

        VeryHeavy = 10,

        CancelLight = 11,
        CancelVeryLight = 12,
        CancelHeavy = 13
    }

    /// <summary>
    /// Raw user audio preferences, which HandleAudioPreferencesChanged turns into effective channel
    /// volumes.
    /// </summary>
    [System.Serializable]
    public struct GameAudioSettings
    {
        public bool sfxMuted;
        public bool musicMuted;
        public bool globalMuted;
        public bool mutedInBackground;
        public float sfxVolume;
        public float musicVolume;
        public float globalVolume;

        /// <summary>
        /// With these defaults, both effective sfx and music volume come out at 0.7, since each is
        /// scaled by globalVolume.
        /// </summary>
        public static GameAudioSettings CreateDefault()
        {
            return new GameAudioSettings()
            {
                sfxMuted = false,
                musicMuted = false,
                globalMuted = false,
                mutedInBackground = false,
                sfxVolume = 1.0f,
                musicVolume = 1.0f,
                globalVolume = 0.7f
            };
        }
    }

    /// <summary>
    /// trackNameData identifies the track to the audio system and to GetBattleMusicTrack;
    /// publicTrackNameKey is the localization key for its displayed name.
    /// </summary>
    [System.Serializable]
    public struct BattleMusicTrack
    {
        [SerializeField]
        [LocalizedTextKey]
        public string publicTrackNameKey;

        [SerializeField]
        public string trackNameData;
    }
}
