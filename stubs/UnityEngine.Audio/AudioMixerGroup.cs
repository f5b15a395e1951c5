// Stand-in for the Unity engine's audio mixer group (its smallest form, for AudioSource).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
