/*
 * Restarts a particle system and its children when the start note arrives and stops them on the
 * stop note, dispatching the sound from an attached VFXData on each start.
 */
using UnityEngine;

public sealed class AnimEventFx : AnimEventFxBase
{
    [SerializeField] private ParticleSystem _particleSystem;
    private VFXData _vfxData;
    private float _initialSimulationSpeed;

    protected override void AwakeInternal()
    {
        // Stored once so each play scales from the authored speed: an initial 2 with multiplier
        // 1.5 gives 3 every time, not 3 and then 4.5.
        _initialSimulationSpeed = _particleSystem != null ? _particleSystem.main.simulationSpeed : 1f;

        if (_particleSystem != null)
        {
            _vfxData = _particleSystem.GetComponent<VFXData>();
        }
    }

    protected override void Play(Params animEventParams)
    {
        if (_particleSystem != null)
        {
            _particleSystem.Stop(true);
            ParticleSystem.MainModule main = _particleSystem.main;
            main.simulationSpeed = _initialSimulationSpeed * animEventParams.VfxSpeedMultiplier;
            _particleSystem.Play(true);

            if (_vfxData != null)
            {
                SoundManager.PlaySfxDataSignal.Dispatch("Triggered", _vfxData.GetSoundData());
            }
        }
    }

    protected override void Stop(Params animEventParams)
    {
        _particleSystem.OrNull()?.Stop(true);
    }
}
