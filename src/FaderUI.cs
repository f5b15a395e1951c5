/*
 * Fades a UI image between transparent and a configured maximum alpha with DOTween, or sets either
 * end instantly.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class FaderUI : MonoBehaviour
{
    public float FadeDuration => duration;

    [SerializeField]
    private Image fader;

    [SerializeField]
    private float duration = 2f;

    [SerializeField]
    private float maxAlpha = 1f;

    /// <summary>
    /// Stops tweens on the image so that none outlive this component.
    /// </summary>
    private void OnDestroy()
    {
        fader.DOKill(complete: false);
    }

    public void Set(bool on)
    {
        fader.color = fader.color.SetAlpha(on ? maxAlpha : 0f);
    }

    /// <summary>
    /// Kills any running tween without completing it first. With setInitialAlpha false, the fade
    /// therefore starts from the current color.
    /// </summary>
    public Tweener FadeOn(bool setInitialAlpha = true)
    {
        fader.DOKill(complete: false);
        if (setInitialAlpha)
        {
            fader.color = fader.color.SetAlpha(0f);
        }
        return fader.DOColor(fader.color.SetAlpha(maxAlpha), duration);
    }

    public Tweener FadeOff(bool setInitialAlpha = true)
    {
        fader.DOKill(complete: false);
        if (setInitialAlpha)
        {
            fader.color = fader.color.SetAlpha(maxAlpha);
        }
        return fader.DOColor(fader.color.SetAlpha(0f), duration);
    }
}
