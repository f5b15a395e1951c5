/*
 * Displays a card pile count clamped to zero or more. A rising count plays a scale pulse whose
 * first callback writes the new text, while a falling count sets the text at once. Any running
 * sequence is killed before a new one starts, on a decrease, and on destroy. currentCount holds
 * the last shown value, so Set does nothing when the count is unchanged.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class CardPileCountUI : MonoBehaviour, IGameUISubComponent
{
    [SerializeField]
    private TMPro.TMP_Text label;

    [SerializeField]
    private GameObject contentToHideWhenEmpty;

    [SerializeField]
    private Transform _cardAnimationAnchor;

    private GameUISelectableButton button;

    /// <summary>
    /// Starts at 0, so a first Set(0) returns early and leaves the label and the hide-when-empty
    /// content untouched.
    /// </summary>
    private int currentCount;

    private Sequence changeSequence;

    public Transform centerAnchor => label.transform;

    public Transform cardAnimationAnchor => _cardAnimationAnchor;

    public GameUISelectableButton Button
    {
        get
        {
            // The button is cached on first access. If GetComponent finds nothing, the lookup runs
            // again on each later access.
            return button ?? (button = GetComponent<GameUISelectableButton>());
        }
    }

    public void Set(int count)
    {
        count = Mathf.Max(count, 0);
        if (count == currentCount)
        {
            return;
        }
        if (currentCount < count)
        {
            DoChangeAnimation(count);
        }
        else
        {
            // Killing a running pulse keeps its text callback from writing the older, higher count
            // after this direct update.
            if (changeSequence != null)
            {
                changeSequence.Kill();
            }
            TextMeshProHelper.SetTextSafe(label, count.ToString());
        }
        currentCount = count;
        if (contentToHideWhenEmpty != null)
        {
            // Counts above zero show the content. Negative inputs were clamped to 0 above, so they
            // hide it.
            contentToHideWhenEmpty.SetActive(count > 0);
        }
    }

    private void DoChangeAnimation(int newCount)
    {
        if (changeSequence != null)
        {
            changeSequence.Kill();
        }
        changeSequence = DOTween.Sequence();
        changeSequence.AppendCallback(delegate
        {
            TextMeshProHelper.SetTextSafe(label, newCount.ToString());
        });
        // The pulse scales to 1.2 and back to 1, each step taking the reward animation duration,
        // so the whole pulse lasts twice that.
        changeSequence.Append(label.transform.DOScale(1.2f, FloatingRewardReceiver.RECEIVE_REWARD_ANIMATION_DURATION).SetEase(Ease.InOutQuad));
        changeSequence.Append(label.transform.DOScale(1f, FloatingRewardReceiver.RECEIVE_REWARD_ANIMATION_DURATION).SetEase(Ease.InOutQuad));
    }

    private void OnDestroy()
    {
        if (changeSequence != null)
        {
            changeSequence.Kill();
            changeSequence = null;
        }
    }

    public void ToggleNavigation(bool isNavigable)
    {
        if (Button != null)
        {
            Button.ToggleNavigation(isNavigable);
            Button.interactable = isNavigable;
            Button.enabled = isNavigable;
        }
    }
}
