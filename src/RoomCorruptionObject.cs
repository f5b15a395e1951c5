/*
 * One corruption pip. It exposes its background and pip images for recoloring, swaps the pip
 * between default and permanent sprites, and shows or hides an added-corruption particle effect.
 * Tweens on both images are killed when it is destroyed.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public sealed class RoomCorruptionObject : MonoBehaviour
{
    [SerializeField]
    private Image bg;

    [SerializeField]
    private Image pip;

    [SerializeField]
    private Sprite defaultSprite;

    [SerializeField]
    private Sprite permanentSprite;

    [SerializeField]
    private ParticleSystem corruptionChangedAddPipVFX;

    public Image BackgroundGraphic => bg;
    public Image PipGraphic => pip;

    public void SetUsePermanentSprite(bool usePermanent)
    {
        pip.sprite = usePermanent ? permanentSprite : defaultSprite;
    }

    public void ResetCorruptionVFX()
    {
        corruptionChangedAddPipVFX.gameObject.SetActive(false);
    }

    public void ShowCorruptionAddedVFX()
    {
        corruptionChangedAddPipVFX.gameObject.SetActive(true);
        // Reactivating before Play lets the effect restart after ResetCorruptionVFX hid it.
        corruptionChangedAddPipVFX.Play();
    }

    private void OnDestroy()
    {
        bg.OrNull()?.DOKill();
        pip.OrNull()?.DOKill();
    }
}
