// Stand-in for the Unity engine's audio mixer group (smallest form, written by the engine helper for AudioSource; the assets helper owns this folder).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
