using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// The sorting layers of the project, named as in its settings.
    /// </summary>
    public enum SortingLayers
    {
        Default,
        CharacterBackground,
        CharacterMovingBack,
        CharacterForeground,
        FXOnTop
    }

    public static class SortingLayersExtensions
    {
        /// <summary>
        /// The engine's id of the sorting layer with this member's name.
        /// </summary>
        public static int LayerID(this SortingLayers sortingLayer)
        {
            return SortingLayer.NameToID(sortingLayer.ToString());
        }
    }
}
