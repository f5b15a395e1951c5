/*
 * Plays pooled sound effects and two-slot crossfaded music from one MonoBehaviour configured by a
 * CoreAudioSystemData asset. Awake builds three AudioSource pools and records the mixer's starting
 * volume values. PlaySfx takes a source, randomizes clip, volume and pitch from a cue, and returns
 * an integer handle tracked in a state map and per-tag lists. Update returns finished or stuck
 * sources to their pools, prunes tag lists and starts queued music. Music alternates between two
 * slots: PlayMusic fills the next slot and fades to its snapshot before stopping the old slot,
 * while StopMusic waits for any transition, then mutes and stops both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Audio;

namespace LansaLix.Audio
{
    /// <summary>
    /// Needs AudioSystemData assigned before Awake; without it Awake logs and returns without
    /// building any pool.
    /// </summary>
    public class CoreAudioSystem : MonoBehaviour
    {
        /// <summary>
        /// Post-incremented once per successful PlaySfx, so the first handle is 1; every failure
        /// path returns default(AudioHandle) instead.
        /// </summary>
        private int _currentAudioHandle = 1; // 0 is considered invalid handle

        // Sfx Handle, SfxStateInternal
        private readonly Dictionary<AudioHandle, SoundEffectStateInternal> _audioSfxHandleMap = new(50);

        // Used to quickly know what SFXs are currently playing
        private readonly Dictionary<string, List<AudioHandle>> _audioSfxActiveTagMap = new(10);

        // Pool of lists
        private readonly List<AudioHandle> _sfxCompletedHandlesToRemove = new(10);

        /// <summary>
        /// Must be assigned in the inspector; Awake, PlaySfx, the source factories and every music
        /// call read mixers and definitions from it.
        /// </summary>
        [SerializeField] private CoreAudioSystemData AudioSystemData;

        // SFX pool
        private ObjectPool<AudioSource> _sfxAudioSourcePoolNormalPriority;
        /// <summary>
        /// Kept apart from the normal pool so MustPlay effects never compete with the 20 normal
        /// sources; when its 2 sources are busy, PlaySfx stops one to reuse it.
        /// </summary>
        private ObjectPool<AudioSource> _sfxAudioSourcePoolMustPlayPriority;
        private const int SFX_AUDIOSOURCE_POOL_NORMAL_SIZE = 20;
        private const int SFX_AUDIOSOURCE_POOL_MUSTPLAY_SIZE = 2;

        // Music pool
        private ObjectPool<AudioSource> _musicAudioSourcePool;
        /// <summary>
        /// Passed as the music pool size in Awake; both slots draw from this one pool, so during a
        /// crossfade the clips of the outgoing and incoming tracks hold sources at the same time.
        /// </summary>
        private const int MUSIC_AUDIOSOURCE_POOL_SIZE = 8;
        /// <summary>
        /// Number of music state slots; slot indices wrap modulo this value, giving 0, 1, 0, 1 and
        /// so on.
        /// </summary>
        private const int MUSIC_MAX_MIX_TRACKS = 2;
        
        // "Dead" state musics wait for prior music states to finish transitions.
        private readonly MusicStateInternal[] _musicState = { new(), new() };
        /// <summary>
        /// Index of the slot the next PlayMusicInternal fills; GetCurrentTrack returns the other
        /// slot.
        /// </summary>
        private int _musicNextTrackSlot;
        /// <summary>
        /// A single pending track, set when both slots are busy; a newer request overwrites it, and
        /// Update plays it once a slot frees.
        /// </summary>
        private CoreMusicData.MusicDefinition _queuedMusicTrack;
        /// <summary>
        /// Set while PlayMusicInternal runs so CompletelyStopMusic can wait on it; cleared when
        /// that coroutine reaches its end.
        /// </summary>
        private Coroutine _musicTransitionCoroutine;
        /// <summary>
        /// Non-null while a stop-all runs; StopMusic ignores calls while it is set, and PlayMusic
        /// stops it before starting a track.
        /// </summary>
        private Coroutine _musicStopAllCoroutine;
        
        /// <summary>
        /// One music slot: whether it holds a track, which definition, and the pooled sources
        /// playing that definition's clips, which StopMusicTrack hands back to the pool.
        /// </summary>
        private class MusicStateInternal
        {
            public bool Playing;
            public CoreMusicData.MusicDefinition MusicDefinition;
            public List<AudioSource> AudioSources = new(5);
        }
        
        // A bit of a catch-all sound integrity functions that don't make a lot of sense elsewhere. If you see a repeated
        // sfx playing a few seconds after it's initial play, it's likely you're hearing one of these
        private const float MINIMUM_TRIGGER_SEPARATION_TIME_SECONDS = 0.02f;
        /// <summary>
        /// Per-handle bookkeeping: CueHash and TimePlayed drive the repeat check in PlaySfx and the
        /// stuck-sound check in Update, and Priority picks the pool the source goes back to.
        /// </summary>
        private struct SoundEffectStateInternal
        {
            public AudioSource AudioSource;
            public int CueHash;
            /// <summary>
            /// Time.unscaledTime at play, so both checks ignore the game's time scale.
            /// </summary>
            public float TimePlayed;
            public AudioSfxPriority Priority; // this is used on cleanup when addding/removing to pools
        }

        /// <summary>
        /// Starting values of the mixer's exposed SfxVolume and MusicVolume parameters, read in
        /// Awake; the volume setters use them as the ceiling of the decibel mapping.
        /// </summary>
        private float _initialSfxAttenuation;
        private float _initialMusicAttenuation;
        
        /// <summary>
        /// Only gates new PlaySfx calls; effects already playing keep playing.
        /// </summary>
        private bool _isSfxPaused = false;

        // Public
        public AudioHandle PlaySfx(string cueName, AudioSfxPriority priority = AudioSfxPriority.Normal, bool isMusicEffect = false, float fadeInSeconds = 0f)
        {
            // Uses the global sound data from AudioSystemData; cues kept in other data assets need
            // the overload below.
            return PlaySfx(cueName, AudioSystemData.GlobalSoundEffectData, priority, isMusicEffect, fadeInSeconds);
        }

        /// <summary>
        /// Returns default(AudioHandle) whenever nothing plays: paused, null data, unknown cue, cue
        /// with no clips, a repeat inside the separation window, or no free source.
        /// </summary>
        public AudioHandle PlaySfx(string cueName, CoreSoundEffectData soundData, AudioSfxPriority priority = AudioSfxPriority.Normal, bool isMusicEffect = false, float fadeInSeconds = 0f)
        {
            if (_isSfxPaused)
            {
                return default;
            }
            
            // Is the file invalid?
            if (soundData == null)
            {
                Log.Warning(LogGroups.Audio, "Attempted to play cue "+cueName+" with null soundData. Fail.");
                return default;
            }
            
            //Is there no matching file?
            CoreSoundEffectData.SoundCueDefinition soundDefinition = GetSoundDefinition(cueName, soundData);
            if (soundDefinition == null)
            {
                return default;
            }
            
            //Is the file found, but doesn't have clips?
            if (soundDefinition.Clips == null || soundDefinition.Clips.Length == 0)
            {
                return default;
            }
            
            // Adds the name's and the data asset's hashes, so the same cue name in two data assets
            // usually counts as a separate cue for the repeat check; int addition wraps on
            // overflow.
            int cueHash = cueName.GetHashCode() + soundData.GetHashCode();
            
            // Is this sfx already playing? Don't double play it.
            foreach (KeyValuePair<AudioHandle, SoundEffectStateInternal> handle in _audioSfxHandleMap)
            {
                if (handle.Value.CueHash == cueHash)
                {
                    // Example: a cue first played at unscaled time 1.000 is refused at 1.010 (0.01
                    // < 0.02) but accepted at 1.030, after which both copies play together.
                    if (Time.unscaledTime - handle.Value.TimePlayed < MINIMUM_TRIGGER_SEPARATION_TIME_SECONDS)
                    {
                        return default;
                    }
                }
            }

            // Try and get an audio source
            AudioSource audioSource = null;
            // Normal requests never steal a source; when the pool gives null the effect is dropped
            // without a log.
            if(priority == AudioSfxPriority.Normal)
            {
                audioSource = _sfxAudioSourcePoolNormalPriority.Retrieve();
                if (audioSource == null)
                {
                    // RIP this sfx
                    return default;
                }
            }
            else if (priority == AudioSfxPriority.MustPlay)
            {
                audioSource = _sfxAudioSourcePoolMustPlayPriority.Retrieve();
                // Ok pool is dry. Cancel a MustPlay most played out to make room. We know that will always free up the source.
                if (audioSource == null)
                {
                    // Picks the largest fraction of its clip already played; for example 3 s into
                    // a 4 s clip (0.75) beats 1 s into a 2 s clip (0.5). Starting at -1 lets any
                    // clip win, and sources with no clip are skipped.
                    float mostPlayedOutSound = -1f;
                    AudioSource sourceThatIsMostPlayedOut = null;
                    foreach(AudioSource source in _sfxAudioSourcePoolMustPlayPriority.ToList())
                    {
                        if (source.clip != null)
                        {
                            float time = source.time/source.clip.length;
                            if (time > mostPlayedOutSound)
                            {
                                sourceThatIsMostPlayedOut = source;
                                mostPlayedOutSound = time;
                            }
                        }
                    }

                    if (sourceThatIsMostPlayedOut != null)
                    {
                        sourceThatIsMostPlayedOut.Stop();
                        // If no entry points at the source, stolenHandle stays default and the
                        // Remove below does nothing.
                        AudioHandle stolenHandle = default;
                        foreach (KeyValuePair<AudioHandle, SoundEffectStateInternal> entry in _audioSfxHandleMap)
                        {
                            if (entry.Value.AudioSource == sourceThatIsMostPlayedOut)
                            {
                                stolenHandle = entry.Key;
                            }
                        }
                        // Dropping the stolen entry keeps two handles from mapping to the same
                        // source once it is reused below.
                        _audioSfxHandleMap.Remove(stolenHandle);
                        _sfxAudioSourcePoolMustPlayPriority.Release(sourceThatIsMostPlayedOut);
                        // The source just released is normally the one handed back; the stolen
                        // effect's handle no longer points at it.
                        audioSource = _sfxAudioSourcePoolMustPlayPriority.Retrieve();
                    }
                }
                
            }
            
            // Something went wrong, abort!
            if(audioSource == null)
            {
                Log.Error(LogGroups.Audio, "Unable to find a valid audiosource. Cue "+cueName+" will not play.");
                return default;
            }
            
            // Ok, actually do the thing.
            if (isMusicEffect)
            {
                // Reassigned on every play because pooled sources keep the group from their
                // previous use.
                audioSource.outputAudioMixerGroup = AudioSystemData.MainMusicMixerGroup;
            }
            else
            {
                audioSource.outputAudioMixerGroup = AudioSystemData.MainSfxMixerGroup;
            }
            // One clip is chosen at random from the cue's array on each play.
            audioSource.clip = soundDefinition.Clips[RandomManager.Range(0, soundDefinition.Clips.Length, RngId.NonDeterministic)];
            
            // Randomize within the cue data parameters.
            float randomVolume = RandomManager.Range(soundDefinition.VolumeMin, soundDefinition.VolumeMax, RngId.NonDeterministic);
            // With a fade-in the source starts silent and FadeInSfxInternal ramps it up to the
            // randomized volume.
            audioSource.volume = fadeInSeconds > 0 ? 0 : randomVolume;
            audioSource.pitch = RandomManager.Range(soundDefinition.PitchMin, soundDefinition.PitchMax, RngId.NonDeterministic);
            // Looping cues never stop on their own: they stay in the handle map until StopSfx or
            // StopAllSfxByTag, and HasAudioFailedToPlay ignores them.
            audioSource.loop = soundDefinition.Loop;

            audioSource.Play();
            
            // The object reference is placed and stored in a Handle object we will return.
            AudioHandle audioHandle = new AudioHandle { Handle = _currentAudioHandle++ };
            
            // Store info needed for management: play audio by name, manage individual audio handle lifecycle, map handle to audio source
			_audioSfxHandleMap.Add(audioHandle, new SoundEffectStateInternal() { AudioSource = audioSource, CueHash = cueHash, TimePlayed = Time.unscaledTime, Priority = priority });
			// Adds the handle under each of the cue's tags so StopAllSfxByTag can find it; Update
			// later prunes handles that have left the map.
			foreach (string s in soundDefinition.Tags)
			{
				if (!_audioSfxActiveTagMap.ContainsKey(s))
				{
                    _audioSfxActiveTagMap.Add(s, new List<AudioHandle>());
				}
                _audioSfxActiveTagMap[s].Add(audioHandle);
			}

            if (fadeInSeconds > 0)
            {
                // The clip is passed so the fade ends early if the pooled source is reused for a
                // different clip before it finishes.
                StartCoroutine(FadeInSfxInternal(audioSource, audioSource.clip, randomVolume, fadeInSeconds));
            }

            return audioHandle;
        }

        /// <summary>
        /// Sets one effect's source volume, clamped to 0..1; unknown or expired handles are
        /// ignored. A fade-in still running overwrites this value each frame until it ends.
        /// </summary>
        public void SetSfxVolume(AudioHandle handle, float volumeZeroToOne)
        {
            if (_audioSfxHandleMap.TryGetValue(handle, out SoundEffectStateInternal sfx))
            {
                sfx.AudioSource.volume = Mathf.Clamp01(volumeZeroToOne);
            }
        }

        /// <summary>
        /// A zero time stops at once; otherwise the source fades out and then stops. Either way
        /// Update reclaims the handle once the source stops playing. Unknown handles are ignored.
        /// </summary>
        public void StopSfx(AudioHandle handle, float stopTimeSeconds = 0.1f)
        {
            if (_audioSfxHandleMap.TryGetValue(handle, out SoundEffectStateInternal sfx))
            {
                if (Mathf.Approximately(stopTimeSeconds, 0f))
                {
                    sfx.AudioSource.Stop();
                }
                else
                {
                    StartCoroutine(StopSfxInternal(sfx.AudioSource, stopTimeSeconds));
                }
            }
        }

        /// <summary>
        /// Plays every cue in the global data whose Tags contain tagName and records the returned
        /// handles under that tag.
        /// </summary>
        public void PlayAllSfxByTag(string tagName)
        {
            // Error detection, fill lists, return if incomplete...
            if (AudioSystemData.GlobalSoundEffectData == null)
            {
                return;
            }

            List<CoreSoundEffectData.SoundCueDefinition> found = new(10);
            
            // We want to fill this list of sound cues that have the needed tag
            foreach(CoreSoundEffectData.SoundCueDefinition cueDefinition in AudioSystemData.GlobalSoundEffectData.Sounds)
            {
                foreach(string tagInCue in cueDefinition.Tags)
                {
                    if (tagInCue == tagName)
                    {
                        found.Add(cueDefinition);
                        // Break so a cue that lists the same tag twice still plays once.
                        break;
                    }
                }
            }

            if (found.Count == 0)
            {
                return;
            }
            
            // Log tag with audio manager... 
            if (!_audioSfxActiveTagMap.ContainsKey(tagName))
            {
                _audioSfxActiveTagMap.Add(tagName, new List<AudioHandle>());
            }

            // Play all the cues...
            foreach(CoreSoundEffectData.SoundCueDefinition cueDefinition in found)
            {
                // PlaySfx returns default for a cue it refuses, and that value is added here too;
                // Update strips any handle that is not in the handle map.
                _audioSfxActiveTagMap[tagName].Add(PlaySfx(cueDefinition.Name));
            }
        }

        /// <summary>
        /// Stops every handle recorded under the tag with the same fade time, then forgets the tag;
        /// the handle map entries are reclaimed later by Update.
        /// </summary>
        public void StopAllSfxByTag(string tagName, float stopTimeSeconds = 0.1f)
        {
            // Tag exists and is active?
            if (!_audioSfxActiveTagMap.ContainsKey(tagName))
            {
                return;
            }
            
            foreach (AudioHandle handle in _audioSfxActiveTagMap[tagName])
            {
                StopSfx(handle, stopTimeSeconds);
            }
            
            // Remove all references
            _audioSfxActiveTagMap.Remove(tagName);
            return;
        }

        public void SetSfxVolume(float volumeZeroToOne)
        {
            // Writes the mixer's exposed SfxVolume parameter; for example 0.5 with a starting
            // value of -5 dB becomes about -11 dB.
            AudioSystemData.MainMixer.SetFloat("SfxVolume",VolumeToDecibelAttenuation(volumeZeroToOne, _initialSfxAttenuation));
        }
        
        ///
        /// Music
        ///
        
        public string GetCurrentMusicTrackName()
        {
            // Before any music plays, or after a stop, the current slot has no definition, so the
            // name is empty.
            MusicStateInternal track = GetCurrentTrack();
            return track.MusicDefinition?.Name ?? string.Empty;
        }

        /// <summary>
        /// scheduledTimeToPlay is a delay in seconds added to the DSP clock, and 0 starts the clips
        /// at once. Asking for the track that is already current does nothing.
        /// </summary>
        public void PlayMusic(string trackName, float crossfadeTimeSeconds = 0.25f, float scheduledTimeToPlay = 0f)
        {
            if (GetCurrentTrack().MusicDefinition?.Name == trackName)
            {
                return;
            }
            
            //Is the file invalid?
            if (AudioSystemData.MusicDefData == null)
            {
                return;
            }

            foreach (CoreMusicData.MusicDefinition tracks in AudioSystemData.MusicDefData.Tracks)
            {
                if (tracks.Name == trackName)
                {
                    // Do we have any open music states to fill with?
                    if (!IsMusicSlotOpen())
                    {
                        _queuedMusicTrack = tracks;
                        return;
                    }
                    
                    // Abort any active stuff
                    if (_musicStopAllCoroutine != null)
                    {
                        StopCoroutine(_musicStopAllCoroutine);
                        _musicStopAllCoroutine = null;
                    }
                    
                    _musicTransitionCoroutine = StartCoroutine(PlayMusicInternal(tracks, crossfadeTimeSeconds, scheduledTimeToPlay));
                    return;
                }
            }
            
            Log.Warning(LogGroups.Audio, "Cannot play "+trackName+" because it doesn't exist in music data.");
        }

        public void StopMusic(float stopTimeSeconds = 0.25f)
        {
            // A stop already running keeps its original fade time; repeat calls are ignored.
            if (_musicStopAllCoroutine != null)
            {
                return;
            }

            _musicStopAllCoroutine = StartCoroutine(CompletelyStopMusic(stopTimeSeconds));
        }

        public void TransitionToSnapshot(string snapshotNameForCurrentMusic, float overrideTime = float.MinValue)
        {
            MusicStateInternal track = GetCurrentTrack();
            
            // Snapshots come from the current slot's definition, so the request fails while no
            // track is playing.
            if (!track.Playing || track.MusicDefinition == null)
            {
                Log.Info(LogGroups.Audio, "Cannot transition to snapshot "+snapshotNameForCurrentMusic+" because no music is playing.");
                return;
            }
            
            foreach(CoreMusicData.MusicSnapshotDefinition snapshotDefinition in track.MusicDefinition.Snapshots)
            {
                if (snapshotDefinition.Name == snapshotNameForCurrentMusic)
                {
                    // float.MinValue marks "no override"; any other value, including 0, replaces
                    // the definition's transition time.
                    if (overrideTime != float.MinValue)
                    {
                        snapshotDefinition.Snapshot.TransitionTo(overrideTime);
                    }
                    else
                    {
                        snapshotDefinition.Snapshot.TransitionTo(snapshotDefinition.TransitionTimeSeconds);
                    }
                    return;
                }
            }
            
            Log.Info(LogGroups.Audio, "Cannot transition to snapshot "+snapshotNameForCurrentMusic+" because it doesn't exist.");
        }
        
        public void SetMusicVolume(float volumeZeroToOne)
        {
            // Same mapping as SetSfxVolume, relative to the MusicVolume value read in Awake.
            AudioSystemData.MainMixer.SetFloat("MusicVolume",VolumeToDecibelAttenuation(volumeZeroToOne, _initialMusicAttenuation));
        }
        
        ///
        /// Private
        ///
        
        public void DebugFillListOfPlayingSfx(List<string> listToFill)
        {
        }

        public void SetSfxPaused(bool paused)
        {
            _isSfxPaused = paused;
        }

        public bool IsSfxPaused()
        {
            return _isSfxPaused;
        }
        
        /// <summary>
        /// Runs once before the other methods are used; if the data asset is missing it logs and
        /// returns, leaving every pool unbuilt.
        /// </summary>
        private void Awake()
        {
            if (AudioSystemData == null)
            {
                Log.Error(LogGroups.Audio, "AudioSystemData is not assigned to core audio system. Critical failure.");
                return;
            }
            
            _sfxAudioSourcePoolNormalPriority = new ObjectPool<AudioSource>(SfxAudioSourceFactory, SFX_AUDIOSOURCE_POOL_NORMAL_SIZE, 0);
            _sfxAudioSourcePoolMustPlayPriority = new ObjectPool<AudioSource>(SfxAudioSourceFactory, SFX_AUDIOSOURCE_POOL_MUSTPLAY_SIZE, 0);
            _musicAudioSourcePool = new ObjectPool<AudioSource>(MusicAudioSourceFactory, MUSIC_AUDIOSOURCE_POOL_SIZE, 0);
            
            // These starting values become the ceiling passed to VolumeToDecibelAttenuation, so
            // setting a volume of 1 later restores the authored level.
            AudioSystemData.MainMixer.GetFloat("SfxVolume",out float sfxAttentuation);
            _initialSfxAttenuation = sfxAttentuation;
            AudioSystemData.MainMixer.GetFloat("MusicVolume",out float musicAttentuation);
            _initialMusicAttenuation = musicAttentuation;
        }

        /*
         * Trying to avoid any monos (who Update() does have a lot of negative performance impact)
         * However, SFX manager needed moment by moment. Alternate implementation idea to try in the future: auto-kill game objects and pooled audio
         * sources automatically when there is a critical problem with the AudioClip.
         */
        private void Update()
        {
            // Cleanup
            foreach (KeyValuePair<AudioHandle, SoundEffectStateInternal> sfx in _audioSfxHandleMap)
            {
                // Handles are only collected here because the dictionary cannot be changed while
                // it is enumerated. HasAudioFailedToPlay runs only for sources still reporting
                // isPlaying, since || short-circuits.
                if (!sfx.Value.AudioSource.isPlaying || HasAudioFailedToPlay(sfx.Key))
                {
                    _sfxCompletedHandlesToRemove.Add(sfx.Key);
                }
            }

            foreach (AudioHandle sfx in _sfxCompletedHandlesToRemove)
            {
                // Clearing the clip makes FadeInSfxInternal's clip check stop any fade still tied
                // to this source.
                _audioSfxHandleMap[sfx].AudioSource.clip = null;
                 // Return to pool
                if (_audioSfxHandleMap[sfx].Priority == AudioSfxPriority.Normal)
                {
                    _sfxAudioSourcePoolNormalPriority.Release(_audioSfxHandleMap[sfx].AudioSource);
                }
                else if(_audioSfxHandleMap[sfx].Priority == AudioSfxPriority.MustPlay)
                {
                    _sfxAudioSourcePoolMustPlayPriority.Release(_audioSfxHandleMap[sfx].AudioSource);
                }
                
                // Remove reference
                _audioSfxHandleMap.Remove(sfx);
            }
            
            // The same list is reused for the tag pass below, so it must be empty first.
            _sfxCompletedHandlesToRemove.Clear();

            // Clean up SFX by tag list
            foreach (KeyValuePair<string, List<AudioHandle>> tags in _audioSfxActiveTagMap)
            {
                foreach (AudioHandle handle in tags.Value)
                {
                    // A handle missing from the map has finished, been stolen, or been stopped and
                    // reclaimed; a tag keeps its key even when its list is emptied.
                    if (!_audioSfxHandleMap.ContainsKey(handle))
                    {
                        _sfxCompletedHandlesToRemove.Add(handle);
                    }
                }

                foreach (AudioHandle badHandle in _sfxCompletedHandlesToRemove)
                {
                    tags.Value.Remove(badHandle);
                }
                
                _sfxCompletedHandlesToRemove.Clear();
            }
            
            // Play any queued musicTracks if a slot opens up.
            if (_queuedMusicTrack != null)
            {
                if (IsMusicSlotOpen())
                {
                    // Cleared before calling PlayMusic so the request runs only once; if the
                    // queued track is already current, PlayMusic drops it.
                    string track = _queuedMusicTrack.Name;
                    _queuedMusicTrack = null;
                    PlayMusic(track, 0.1f);
                }
            }
        }
        
        /// <summary>
        /// Flags a non-looping effect as stuck when more than its clip length plus 10 unscaled
        /// seconds have passed since it started. For example, a 2 s clip still reporting isPlaying
        /// after 12.5 s is flagged, and Update then reclaims its source.
        /// </summary>
        private bool HasAudioFailedToPlay(AudioHandle handle)
        {
            
            // 1. Disregard loops, since things like BGM wouldn't play bc .Time will never increment. May have other
            // false positives
            if (_audioSfxHandleMap[handle].AudioSource.loop)
            {
                return false;
            }
            
            // With a null clip there is no length to compare against, so the source is not
            // flagged.
            if (_audioSfxHandleMap[handle].AudioSource.clip == null)
            {
                return false;
            }
            
            // 2. Disregard sounds that have not yet been playing well past their clip length
            float timePlayedSoFar = Time.unscaledTime - _audioSfxHandleMap[handle].TimePlayed;
            if (timePlayedSoFar < (_audioSfxHandleMap[handle].AudioSource.clip.length + 10f))
            {
                return false;
            }
            
            Log.Info(LogGroups.Audio, $"Failed to play clip {_audioSfxHandleMap[handle].AudioSource.clip.name}, time {_audioSfxHandleMap[handle].AudioSource.time}, clip length {_audioSfxHandleMap[handle].AudioSource.clip.length}, timePlayedSoFar {timePlayedSoFar}");
            
            return true;
        }

        private AudioSource SfxAudioSourceFactory()
        {
            // Each pooled source sits on its own child GameObject of this system. playOnAwake is
            // off, so a source only sounds when PlaySfx calls Play.
            GameObject go = new GameObject("_sfx_audio_pool");
            go.transform.parent = transform;
            AudioSource audioSource = go.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.outputAudioMixerGroup = AudioSystemData.MainSfxMixerGroup;
            return audioSource;
        }

        private AudioSource MusicAudioSourceFactory()
        {
            // Music sources get no mixer group here; PlayMusicInternal assigns one for each clip.
            GameObject go = new GameObject("_music_audio_pool");
            go.transform.parent = transform;
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            return source;
        }

        /// <summary>
        /// Linear search by exact name: the first match wins, and null means no cue has that name.
        /// </summary>
        private CoreSoundEffectData.SoundCueDefinition GetSoundDefinition(string cueName, CoreSoundEffectData data)
        {
            foreach (CoreSoundEffectData.SoundCueDefinition cue in data.Sounds)
            {
                if (cue.Name == cueName)
                {
                    return cue;
                }
            }

            return null;
        }

        /// <summary>
        /// Fades linearly from the current volume to 0 over stopTimeSeconds of scaled time, then
        /// stops. Example: with a start of 0.8 and 0.1 s, when 0.05 s remain the fraction is 0.5
        /// and the volume is 0.4.
        /// </summary>
        private IEnumerator StopSfxInternal(AudioSource audioSource, float stopTimeSeconds)
        {
            float stopTime = Time.time + stopTimeSeconds;
            float startVolume = audioSource.volume;
            while (stopTime > Time.time)
            {
                audioSource.volume = Mathf.Lerp(startVolume, 0f, 1f - ((stopTime - Time.time) / stopTimeSeconds));
                yield return false;
            }

            audioSource.Stop();
        }

        /// <summary>
        /// Ramps from 0 to targetVolume over scaled time, then sets the exact target so the last
        /// frame's partial step does not linger.
        /// </summary>
        private IEnumerator FadeInSfxInternal(AudioSource audioSource, AudioClip clip, float targetVolume, float fadeTimeSeconds)
        {
            float startTime = Time.time;
            while (Time.time - startTime < fadeTimeSeconds)
            {
                // Abort if source is destroyed or stolen.
                if (audioSource == null || audioSource.clip != clip)
                {
                    yield break;
                }

                float percentChange = (Time.time - startTime)/fadeTimeSeconds;
                audioSource.volume = Mathf.Lerp(0f, targetVolume, percentChange);
                yield return false;
            }
            
            if (audioSource != null && audioSource.clip == clip)
            {
                audioSource.volume = targetVolume;
            }
        }

        private IEnumerator PlayMusicInternal(CoreMusicData.MusicDefinition musicDefinitionToPlay, float crossfadeTimeSeconds, float scheduledTimeToPlay)
        {
            // Captured before the slot pointer moves, because afterwards GetCurrentTrack returns
            // the new slot.
            MusicStateInternal previousTrack = GetCurrentTrack();
            bool previousTrackWasPlaying = previousTrack.Playing;
            
            // Queue the music.
            int currentTrackSlot = _musicNextTrackSlot;
            // Slot 0 routes the track's mixer into MusicMixGroupOne and slot 1 into
            // MusicMixGroupTwo, so the two slots can be crossfaded through the music mixer's
            // snapshots.
            musicDefinitionToPlay.Mixer.outputAudioMixerGroup = currentTrackSlot == 0 ? AudioSystemData.MusicMixGroupOne : AudioSystemData.MusicMixGroupTwo;
            // The pointer advances right after this, so from then on this slot is the current
            // track; for example, filling slot 0 makes next 1 and current 0.
            _musicState[currentTrackSlot].Playing = true;
            _musicState[currentTrackSlot].MusicDefinition = musicDefinitionToPlay;
            
            // Set next track slot to sync during updates.
            _musicNextTrackSlot = (_musicNextTrackSlot + 1) % MUSIC_MAX_MIX_TRACKS;
            
            // The first listed snapshot, if any, is applied at once as the track's starting mix.
            if (musicDefinitionToPlay.Snapshots!=null && musicDefinitionToPlay.Snapshots.Length > 0)
            {
                musicDefinitionToPlay.Snapshots[0].Snapshot.TransitionTo(0f);
            }
            
            // Once we're setup, we can play the music asynchrously
            foreach (CoreMusicData.MusicClipDefinition clip in musicDefinitionToPlay.Clips)
            {
                // Each clip of the definition gets its own looping pooled source.
                AudioSource source = _musicAudioSourcePool.Retrieve();
                if (source == null)
                {
                    Log.Error(LogGroups.Audio, "Exhausted all music AudioSources. Failed to play "+musicDefinitionToPlay.Name+".");
                    _musicTransitionCoroutine = null;
                    yield break;
                }
                
                source.clip = clip.Clip;
                source.outputAudioMixerGroup = clip.MixerGroup;
                source.loop = true;

                // Exactly 0 means play now; any other value schedules every clip for the same DSP
                // time.
                if (scheduledTimeToPlay == 0f)
                {
                    source.Play();
                }
                else
                {
                    source.PlayScheduled(AudioSettings.dspTime + scheduledTimeToPlay);
                }
                
                _musicState[currentTrackSlot].AudioSources.Add(source);
            }

            //At this point, swap audio mixer snapshots to freshly started track.
            AudioMixerSnapshot snapshotForThisTrack = AudioSystemData.MusicMixer.FindSnapshot("Track"+(currentTrackSlot+1));
            // The music mixer must contain snapshots named Track1 and Track2, one for each slot.
            if (snapshotForThisTrack == null)
            {
                Log.Error(LogGroups.Audio, "Cannot find music mixer snapshot to fade track in!");
                yield break;
            }
            
            snapshotForThisTrack.TransitionTo(crossfadeTimeSeconds);

            //Wait and destroy the music.
            yield return CoreUtil.WaitForSecondsOrBreak(crossfadeTimeSeconds);
            
            // Runs after the crossfade, so the old track is silent when stopped. A slot that was
            // empty at the start is left alone, as a later track may have filled it since.
            if (previousTrackWasPlaying)
            {
                StopMusicTrack(previousTrack);
            }

            _musicTransitionCoroutine = null;
        }

        /// <summary>
        /// Stops each of the slot's sources and returns it to the pool with clip and group cleared,
        /// unloads the definition's clip data, and marks the slot free; on an empty slot it only
        /// resets the fields.
        /// </summary>
        private void StopMusicTrack(MusicStateInternal musicState)
        {
            // Return AudioSources to pool.
            foreach (AudioSource source in musicState.AudioSources)
            {
                source.Stop();
                source.clip = null;
                source.outputAudioMixerGroup = null;
                _musicAudioSourcePool.Release(source);
            }
            
            // Clear this list so that the next music state can operate fresh.
            musicState.AudioSources.Clear();
            
            // Now that music audio sources are done, unload the AudioClips, which free up the BGM assets once again.
            if (musicState.MusicDefinition != null)
            {
                foreach (CoreMusicData.MusicClipDefinition clipDefinition in musicState.MusicDefinition.Clips)
                {
                    // UnloadAudioData frees the clip's loaded sample data.
                    clipDefinition.Clip.UnloadAudioData();
                }
            }
            
            // Now that all audio tracks were stopped and destroyed, it's stopped.
            musicState.Playing = false;
            musicState.MusicDefinition = null;
        }

        private IEnumerator CompletelyStopMusic(float stopTimeSeconds)
        {
            // Wait for any active transition to finish first.
            if (_musicTransitionCoroutine != null)
            {
                // Yielding a Coroutine waits until it finishes, so the crossfade's own cleanup
                // runs before the slots are stopped.
                yield return _musicTransitionCoroutine;
            }

            // Use the mute transition to silence all potential music by stopping it after the mute transition time.
            if (AudioSystemData.MusicMixMuteSnapshot == null)
            {
                Log.Error(LogGroups.Audio, "Cannot smoothly stop music because Music Mixer does not have mute snapshot defined.");
                yield break;
            }

            AudioSystemData.MusicMixMuteSnapshot.TransitionTo(stopTimeSeconds);
            
            yield return CoreUtil.WaitForSecondsOrBreak(stopTimeSeconds);

            // Both slots are stopped, including one already free, which StopMusicTrack treats as a
            // reset.
            foreach (MusicStateInternal state in _musicState)
            {
                StopMusicTrack(state);
            }

            _musicStopAllCoroutine = null;
        }

        private MusicStateInternal GetCurrentTrack()
        {
            // With 2 slots this is the slot other than _musicNextTrackSlot: next 0 gives current
            // 1, and next 1 gives current 0.
            int trackSlot = (_musicNextTrackSlot + 1) % MUSIC_MAX_MIX_TRACKS;
            return _musicState[trackSlot];
        }
        
        /// <summary>
        /// Returns the slot that PlayMusicInternal fills next.
        /// </summary>
        private MusicStateInternal GetNextTrackSlot()
        {
            // This can also serve to check for any open tracks.
            return _musicState[_musicNextTrackSlot];
        }
        
        /// <summary>
        /// True if either slot is not Playing; during a crossfade both are Playing, so PlayMusic
        /// queues instead.
        /// </summary>
        private bool IsMusicSlotOpen()
        {
            foreach (MusicStateInternal state in _musicState)
            {
                if (!state.Playing)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes linear volume where 0.0-1.0 <=> decibel volume
        /// </summary>
        /// <param name="volumeZeroToOne">0.0 = -80dB</param>
        private float VolumeToDecibelAttenuation(float volumeZeroToOne, float maxDecibelValue = 0f)
        {
            // Clamps the volume to 0.0001..1 so Log10 stays finite and converts with 20·log10 (0.5
            // gives about -6.02 dB, 0.0001 gives -80 dB). It then adds the ceiling and clamps the
            // result to -80..0 dB.
            return Mathf.Clamp(Mathf.Log10(Mathf.Clamp(volumeZeroToOne, 0.0001f, 1.0f)) * 20.0f + (maxDecibelValue), -80.0f, 0f);
        }
    }
}
