/*
 * Sends animation notes to a subclass's Play or Stop by matching them against the configured start
 * and stop notes, and filters status-effect notes by status ID.
 */
using UnityEngine;
using UnityEngine.Serialization;

public abstract class AnimEventFxBase : MonoBehaviour
{
    [SerializeField] [FormerlySerializedAs("_animNote")] private CharacterUI.AnimNote _animNoteStart;
    [SerializeField] private CharacterUI.AnimNote _animNoteStop;
    [SerializeField] private string _statusId;

    protected abstract void AwakeInternal();
    protected abstract void Play(Params animEventParams);
    protected abstract void Stop(Params animEventParams);

    private void Awake()
    {
        AwakeInternal();
    }

    public void OnAnimEvent(CharacterUI.AnimNote animNote, Params animEventParams)
    {
        if (DoesPassConditions(animNote, animEventParams))
        {
            // Start is checked first, so if both fields hold the same note, only Play runs.
            if (animNote == _animNoteStart)
            {
                Play(animEventParams);
            }
            else if (animNote == _animNoteStop)
            {
                Stop(animEventParams);
            }
        }
    }

    private bool DoesPassConditions(CharacterUI.AnimNote animNote, Params animEventParams)
    {
        // Only the three status-effect notes are filtered; they pass just when the event's
        // statusId equals _statusId.
        return !(animNote is CharacterUI.AnimNote.StatusEffectFirstAdded or CharacterUI.AnimNote.StatusEffectLastRemoved or CharacterUI.AnimNote.StatusEffectAdded)
               || animEventParams.statusId == _statusId;
    }

    public struct Params
    {
        private float? vfxSpeedMultiplier;
        public string statusId;
        public string equipmentId;

        public float VfxSpeedMultiplier
        {
            // The nullable backing field lets a default-constructed Params mean speed 1 rather
            // than 0.
            get => vfxSpeedMultiplier ?? 1f;
            set => vfxSpeedMultiplier = value;
        }
    }
}
