// Stand-in for the Unity engine's audio mixer (UnityEngine.Audio): exposed parameters and snapshots are kept, nothing is heard.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_exposed = new Dictionary<string, float>();

        /// <summary>The snapshots the mixer asset holds.</summary>
        [SerializeField]
        public List<AudioMixerSnapshot> snapshots = new List<AudioMixerSnapshot>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Sets an exposed parameter; the stand-in exposes every name that is set.</summary>
        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            m_exposed[name] = value;
            return true;
        }

        /// <summary>Reads an exposed parameter; false, and 0, for a name that was never set.</summary>
        public bool GetFloat(string name, out float value)
        {
            if (name != null && m_exposed.TryGetValue(name, out value))
                return true;
            value = 0f;
            return false;
        }

        public AudioMixerSnapshot FindSnapshot(string name)
        {
            foreach (AudioMixerSnapshot snapshot in snapshots)
                if (snapshot != null && snapshot.name == name)
                    return snapshot;
            return null;
        }
    }

    public class AudioMixerSnapshot : Object
    {
        /// <summary>Nothing is heard, so there is nothing to blend towards.</summary>
        public void TransitionTo(float timeToReach)
        {
        }
    }
}
