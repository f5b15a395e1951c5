/*
 * Holds the mixers, mixer groups, mute snapshot and cue and music data that CoreAudioSystem reads,
 * stored as a ScriptableObject asset.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace LansaLix.Audio
{
    [CreateAssetMenu(fileName = "Data", menuName = "LansaLix/AudioSystemData", order = 1)]
    public class CoreAudioSystemData : ScriptableObject
    {
        // Free sfx mixer
        public AudioMixer MainMixer;
        public AudioMixerGroup MainSfxMixerGroup;
        public AudioMixerGroup MainMusicMixerGroup;

        // Music mixers
        public AudioMixer MusicMixer;
        /// <summary>
        /// Set as the output group of a track's own mixer when it plays in slot 0 (One) or slot 1
        /// (Two).
        /// </summary>
        public AudioMixerGroup MusicMixGroupOne;
        public AudioMixerGroup MusicMixGroupTwo;
        /// <summary>
        /// StopMusic fades to this snapshot before stopping both slots.
        /// </summary>
        public AudioMixerSnapshot MusicMixMuteSnapshot;
        
        // Data
        public CoreSoundEffectData GlobalSoundEffectData;
        public CoreMusicData MusicDefData;
    }
}
