/*
 * Shows or hides a GameObject on the start and stop notes, dispatching the sound from the object's
 * VFXData each time it is shown.
 */
using LansaLix;
using UnityEngine;

public sealed class AnimEventFxGameObject : AnimEventFxBase
{
    [SerializeField][AssertNotNull] private GameObject vfx;
    private VFXData vfxData;

    protected override void AwakeInternal()
    {
        // Looked up once; stays null when the component is absent, which skips the sound.
        vfxData = vfx.OrNull()?.GetComponent<VFXData>();
    }

    protected override void Play(Params animEventParams)
    {
        vfx.OrNull()?.SetActive(true);

        if (vfxData != null)
        {
            SoundManager.PlaySfxDataSignal.Dispatch("Triggered", vfxData.GetSoundData());
        }
    }

    protected override void Stop(Params animEventParams)
    {
        vfx.OrNull()?.SetActive(false);
    }
}
