// Stand-in for the post-processing stack package (UnityEngine.Rendering.PostProcessing): volumes, profiles and effect settings are kept, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
    }

    [Serializable]
    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { overrideState = true, value = false };
    }

    [Serializable]
    public sealed class Bloom : PostProcessEffectSettings
    {
        public BoolParameter fastMode = new BoolParameter();
    }

    [Serializable]
    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
    }

    [Serializable]
    public sealed class MotionBlur : PostProcessEffectSettings
    {
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        /// <summary>The effects the profile asset holds.</summary>
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            foreach (PostProcessEffectSettings setting in settings)
            {
                // A setting whose type derives from T also matches here, while the package's
                // TryGetSettings takes only a setting of exactly type T.
                if (setting is T found)
                {
                    outSetting = found;
                    return true;
                }
            }
            outSetting = null;
            return false;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
    }
}
