using System.Runtime.CompilerServices;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// Changes how fast a particle effect and its children simulate: faster at the higher game
    /// speeds, and faster again once stopped so that leftover particles clear sooner. Reset puts
    /// back the speed the effect was authored with, which is remembered on the first change.
    /// </summary>
    public static class VFXModifyHelper
    {
        private const float StopSpeedMultiplier = 2f;

        private sealed class AuthoredSpeed
        {
            public float value;
        }

        private static readonly ConditionalWeakTable<ParticleSystem, AuthoredSpeed> authoredSpeeds = new ConditionalWeakTable<ParticleSystem, AuthoredSpeed>();

        public static void ApplyStartSpeedMultiplier(ParticleSystem ps, SaveManager.GameSpeed gameSpeed)
        {
            Multiply(ps, GetGameSpeedMultiplier(gameSpeed));
        }

        public static void ApplyStopSpeedMultiplier(ParticleSystem ps)
        {
            Multiply(ps, StopSpeedMultiplier);
        }

        public static void ResetVfxModifications(ParticleSystem ps)
        {
            foreach (ParticleSystem each in ps.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (authoredSpeeds.TryGetValue(each, out AuthoredSpeed authored))
                {
                    var main = each.main;
                    main.simulationSpeed = authored.value;
                }
            }
        }

        private static float GetGameSpeedMultiplier(SaveManager.GameSpeed gameSpeed)
        {
            switch (gameSpeed)
            {
                case SaveManager.GameSpeed.Fast:
                    return 1.5f;
                case SaveManager.GameSpeed.Ultra:
                    return 2f;
                case SaveManager.GameSpeed.SuperUltra:
                case SaveManager.GameSpeed.Instant:
                    return 3f;
                default:
                    return 1f;
            }
        }

        private static void Multiply(ParticleSystem ps, float multiplier)
        {
            foreach (ParticleSystem each in ps.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = each.main;
                authoredSpeeds.GetValue(each, _ => new AuthoredSpeed { value = main.simulationSpeed });
                main.simulationSpeed *= multiplier;
            }
        }
    }
}
