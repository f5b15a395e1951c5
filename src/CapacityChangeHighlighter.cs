/*
 * Pulses a set of highlight images when a card's upgraded capacity differs from its base capacity,
 * coloured by whether it grew or shrank. SetUp picks Show or Hide; Show kills any running tween,
 * builds a new looping DOTween sequence and sets the capacity tint, while Hide, OnDisable and
 * OnDestroy kill the sequence.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using LansaLix;

public class CapacityChangeHighlighter : MonoBehaviour
{
    [SerializeField]
    private ColorSwapper capacityTint;
    [SerializeField]
    private List<Image> highlights;
    [SerializeField]
    private Vector2 alphaRange;
    [SerializeField]
    private float pulseDuration;
    [Space]
    [SerializeField]
    private Color sizeDecreaseColor;
    [SerializeField]
    private Color sizeIncreaseColor;

    private List<TransformResizer> transformResizers;
    private Sequence sequence;

    private void OnDestroy() => sequence?.Kill();
    private void OnDisable() => sequence?.Kill();
    
    public void SetUp(CardState cardState)
    {
        int size = cardState.GetSize(true);
        int sizeUpgrade = cardState.GetSize(false);
        // Example: size 2 and sizeUpgrade 3 show three pulsing highlights in the increase colour
        // with tint 1; equal sizes hide everything.
        if (size != sizeUpgrade)
        {
            Show(sizeUpgrade, sizeUpgrade > size);
        }
        else
        {
            Hide();
        }
    }
    
    public void Show(int size, bool increased)
    {
        sequence?.Kill();
        gameObject.SetActive(true);

        transformResizers ??= highlights.ConvertAll(image => image.GetComponent<TransformResizer>());

        Color sizeColor = increased ? sizeIncreaseColor : sizeDecreaseColor;
        
        sequence = DOTween.Sequence();
        for (var i = 0; i < highlights.Count; i++)
        {
            highlights[i].gameObject.SetActive(i < size);
            if (i >= size)
            {
                continue;
            }

            // Even sizes switch to the resizer's alternative dimensions: size 4 passes true, size
            // 3 passes false.
            transformResizers[i]?.ApplyAlternativeDimensions(size % 2 == 0);
            highlights[i].color = sizeColor.SetAlpha(alphaRange.x);
            sequence.Insert(0, highlights[i].DOFade(alphaRange.y, pulseDuration).SetEase(Ease.InOutSine));
        }
        // Every fade is inserted at time 0 and loops forever as a yoyo, so the highlights pulse
        // together between the two alpha values.
        sequence.SetLoops(-1, LoopType.Yoyo);
        
        capacityTint.OrNull()?.SetColor(increased ? 1 : 2);
    }
    
    public void Hide()
    {
        sequence?.Kill();
        gameObject.SetActive(false);

        capacityTint.OrNull()?.SetColor(0);
    }
}
