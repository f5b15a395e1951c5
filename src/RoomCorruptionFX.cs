/*
 * Drives a room's corruption visuals. The corruption level is written to an Animator integer
 * parameter, and animation events raised by that Animator are matched by name against a serialized
 * list to play particle systems and dispatch sound cues. Direction filtering uses the sign of the
 * active state's speed. Dropping to zero corruption stops every listed particle system.
 */
using System;
using System.Collections.Generic;
using LansaLix.Audio;
using UnityEngine;

public class RoomCorruptionFX : MonoBehaviour
{
    [Serializable]
    public class AnimEvent
    {
        public string name = string.Empty;
        public bool whenPlayingForwards = true;
        public bool whenPlayingBackwards = true;
        public ParticleSystem vfx;
        public string sfxCue;
    }

    [SerializeField]
    private Animator _animationController;

    [SerializeField]
    private CoreSoundEffectData _soundEffectData;

    [SerializeField]
    private List<AnimEvent> _animEvents = new List<AnimEvent>();

    public void OnRoomCorruptionChanged(int corruption)
    {
        _animationController.SetInteger("CorruptionAmount", corruption);
        if (corruption == 0)
            StopAllLoopingFX();
    }

    public void OnAnimEvent(string eventName)
    {
        // During a transition the destination state decides direction, so an event fired while
        // blending into a reversed state counts as backwards.
        var state = _animationController.IsInTransition(0) ? _animationController.GetNextAnimatorStateInfo(0) : _animationController.GetCurrentAnimatorStateInfo(0);
        var playingForwards = state.speed >= 0;

        foreach (var animEvent in _animEvents)
        {
            //check play forwards vs backwards
            if (playingForwards && !animEvent.whenPlayingForwards)
            {
                continue;
            }

            if (!playingForwards && !animEvent.whenPlayingBackwards)
            {
                continue;
            }

            // Case-insensitive match; entries sharing a name all fire.
            if (string.Compare(animEvent.name, eventName, true) == 0)
            {
                animEvent.vfx.OrNull()?.Play();
                if (!string.IsNullOrEmpty(animEvent.sfxCue))
                {
                    SoundManager.PlaySfxDataSignal.Dispatch(animEvent.sfxCue, _soundEffectData);
                }
            }
        }
    }

    private void StopAllLoopingFX()
    {
        foreach (var animEvent in _animEvents)
        {
            animEvent.vfx.OrNull()?.Stop();
        }
    }
}
