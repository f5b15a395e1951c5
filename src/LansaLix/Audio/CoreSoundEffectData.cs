/*
 * Stores sound cues as ScriptableObject data: each cue has a name, candidate clips, volume and
 * pitch ranges, a loop flag and tags. CoreAudioSystem picks one clip at random and randomizes
 * volume and pitch within these ranges on every play.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace LansaLix.Audio
{ 
    [CreateAssetMenu(fileName = "Data", menuName = "LansaLix/SoundEffectData", order = 1)]
    public class CoreSoundEffectData : ScriptableObject
    {
        public SoundCueDefinition[] Sounds;

        [Serializable]
        public class SoundCueDefinition
        {
            public string Name;
            public AudioClip[] Clips;
            public float VolumeMin;
            public float VolumeMax;
            public float PitchMin;
            public float PitchMax;
            public bool Loop;
            public string[] Tags;
        }

        /// <summary>
        /// Exact name match over Sounds, the same way CoreAudioSystem looks cues up; returns false
        /// when the array is unset.
        /// </summary>
        public bool HasCue(string cueName)
        {
            if (Sounds == null)
            {
                return false;
            }
            
            foreach (SoundCueDefinition cue in Sounds)
            {
                if (cue.Name == cueName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
