/*
 * Renders a mastery frame preview by pointing every child MasterySpriteSelector at a frame type,
 * hides itself for None when asked, and can add a scale-in pop to a DOTween sequence.
 */
using DG.Tweening;
using UnityEngine;

public class CardFramePreviewUI : MonoBehaviour
{
    public void Set(MasteryFrameType frameType, bool hideIfNone = true)
    {
        if (hideIfNone && frameType == MasteryFrameType.None)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);

        var masterySpriteSelectors = GetComponentsInChildren<MasterySpriteSelector>();
        foreach (var masterySpriteSelector in masterySpriteSelectors)
        {
            masterySpriteSelector.SetMastery(CardType.Monster, false, frameType);
        }
    }

    public void JoinTweenInToSequence(Sequence sequence, float duration)
    {
        // Collapsed first so the OutBack ease grows it from nothing and briefly overshoots; Join
        // runs it alongside the sequence's last added tween.
        GameObjectUtil.SetScale(transform, 0f, 0f);

        var tween = transform.DOScale(1f, duration).SetEase(Ease.OutBack);
        sequence.Join(tween);
    }
}
