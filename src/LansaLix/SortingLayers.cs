using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// The renderer sorting layers the game draws characters and effects on; each is named like
    /// the engine's sorting layer it stands for.
    /// </summary>
    public enum SortingLayers
    {
        Default,
        CharacterBackground,
        CharacterMovingBack,
        CharacterForeground,
        FXOnTop,
    }

    public static class SortingLayersExtensions
    {
        public static int LayerID(this SortingLayers sortingLayer)
        {
            return SortingLayer.NameToID(sortingLayer.ToString());
        }
    }
}
