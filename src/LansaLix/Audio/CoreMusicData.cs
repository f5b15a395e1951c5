/*
 * Describes music tracks as ScriptableObject data. Each track names its own mixer, the looping
 * clips played together on separate sources, each with a mixer group, and named snapshots that
 * CoreAudioSystem can transition to.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace LansaLix.Audio
{
    [CreateAssetMenu(fileName = "Data", menuName = "LansaLix/MusicData", order = 1)]
    public class CoreMusicData : ScriptableObject
    {
        public MusicDefinition[] Tracks;

        [Serializable]
        public class MusicClipDefinition
        {
            public AudioClip Clip;
            public AudioMixerGroup MixerGroup;
        }
        
        [Serializable]
        public class MusicSnapshotDefinition
        {
            public string Name;
            public AudioMixerSnapshot Snapshot;
            public float TransitionTimeSeconds;
        }
        
        [Serializable]
        public class MusicDefinition
        {
            public string Name;
            /// <summary>
            /// Its output group is set to one of the two music slot groups each time the track
            /// starts.
            /// </summary>
            public AudioMixer Mixer;
            public MusicClipDefinition[] Clips;
            /// <summary>
            /// The first entry is applied at once when the track starts; TransitionToSnapshot looks
            /// entries up by Name.
            /// </summary>
            public MusicSnapshotDefinition[] Snapshots;
        }
    }
}
