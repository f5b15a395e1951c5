using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A reward icon that flies from where it was won to the HUD element that receives it.
/// </summary>
public class FloatingRewardUI : MonoBehaviour
{
    private const float HIGHLIGHT_SCALE = 1.3f;
    private const float HIGHLIGHT_DURATION = 0.25f;

    /// <summary>
    /// What flies: the kind of reward (which picks the receiver), its icon and amount, and where
    /// the flight starts.
    /// </summary>
    public sealed class Data
    {
        public RewardType type;
        public Sprite sprite;
        public int count;
        public bool showCount = true;
        public Vector3 startPos;
        public bool useAlternateYTween;
    }

    [SerializeField]
    private Image image;

    [SerializeField]
    private TextMeshProUGUI countLabel;

    private float moveDuration;
    private Tween tween;

    /// <summary>
    /// The amount of the reward in flight.
    /// </summary>
    public int count { get; private set; }

    public virtual void SetUp(Data data, float moveDuration)
    {
        this.moveDuration = moveDuration;
        count = data.count;
        transform.localScale = Vector3.one;
        if (image != null)
        {
            image.sprite = data.sprite;
        }
        if (countLabel != null)
        {
            // A single item needs no number.
            bool showCount = data.showCount && data.count > 1;
            countLabel.gameObject.SetActive(showCount);
            if (showCount)
            {
                countLabel.SetTextSafe(LocalizationUtil.FormatNumber(data.count), false);
            }
        }
    }

    /// <summary>
    /// Moves to position, then pulses in place, then calls onComplete.
    /// </summary>
    public void DoHighlightTween(Vector3 position, Action onComplete)
    {
        tween?.Kill();
        Sequence sequence = DOTween.Sequence();
        sequence.Append(transform.DOMove(position, moveDuration).SetEase(Ease.OutQuad));
        sequence.Append(transform.DOScale(HIGHLIGHT_SCALE, HIGHLIGHT_DURATION).SetEase(Ease.OutQuad));
        sequence.Append(transform.DOScale(1f, HIGHLIGHT_DURATION).SetEase(Ease.InQuad));
        sequence.OnComplete(() => onComplete?.Invoke());
        tween = sequence;
    }

    /// <summary>
    /// Flies to position with the given ease, then calls onComplete.
    /// </summary>
    public void TweenToPos(Vector3 position, Action onComplete, Ease ease)
    {
        tween?.Kill();
        tween = transform.DOMove(position, moveDuration).SetEase(ease).OnComplete(() => onComplete?.Invoke());
    }

    protected virtual void OnDisable()
    {
        tween?.Kill();
        tween = null;
    }
}
