/*
 * Lets a scene object carry a reference to one sound effect data asset.
 */
using UnityEngine;

namespace LansaLix.Audio
{
    public class CoreSoundEffectHolder : MonoBehaviour
    {
        [SerializeField] public CoreSoundEffectData SoundEffectData;
    }
}
