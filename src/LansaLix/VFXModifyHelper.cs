using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// The speed changes made to a particle effect at the game's speeds and when it is stopped.
    /// Nothing in the game gives a factor for either, so an effect keeps the simulation speed it
    /// was authored with, and a reset has nothing to undo.
    /// </summary>
    public static class VFXModifyHelper
    {
        public static void ApplyStartSpeedMultiplier(ParticleSystem ps, SaveManager.GameSpeed gameSpeed)
        {
        }

        public static void ApplyStopSpeedMultiplier(ParticleSystem ps)
        {
        }

        public static void ResetVfxModifications(ParticleSystem ps)
        {
        }
    }
}
