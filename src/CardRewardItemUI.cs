/*
 * Shows a card reward item by rendering CardData into a child CardUI and fading a CanvasGroup when
 * it is claimed. The card data comes either from the bound reward state on Refresh or directly
 * through Set. Both paths end in RefreshCard, which hides the card UI whenever there is no data.
 */
using System.Runtime.CompilerServices;
using DG.Tweening;
using UnityEngine;

public class CardRewardItemUI : RewardItemUIBase, IDataView<CardData>, IDataViewBase
{
    [SerializeField]
    public CardUI cardUI;

    [SerializeField]
    public CanvasGroup canvasGroup;

    CardData cardData;

    void OnDestroy()
    {
        // Kills tweens that target the canvas group, so a running fade doesn't touch it after
        // destruction.
        DOTween.Kill(canvasGroup);
    }

    protected override void Refresh()
    {
        base.Refresh();
        // Reward data that is not CardRewardData leaves cardData null, which hides the card.
        cardData = (rewardState?.RewardData as CardRewardData)?.GetCardData();
        RefreshCard();
    }

    public void Set(CardData data, int index)
    {
        if (data == null)
        {
            // Null data clears the item instead of showing an empty card.
            Clear();
            return;
        }
        gameObject.SetActive(value: true);
        cardData = data;
        RefreshCard();
        // A newly set card starts unclaimed at full alpha, with no animation.
        ShowAsClaimed(claimed: false, instantly: true);
    }

    public void SetupCardUI()
    {
        if (cardUI != null)
        {
            RefreshCard();
        }
    }

    public override void ShowAsClaimed(bool claimed, bool instantly = false)
    {
        base.ShowAsClaimed(claimed, instantly);
        if (canvasGroup)
        {
            // Claimed fades to alpha 0 and unclaimed to alpha 1, over 0.5 seconds unless instantly
            // is set.
            int num = ((!claimed) ? 1 : 0);
            if (instantly)
            {
                canvasGroup.alpha = num;
            }
            else
            {
                canvasGroup.DOFade(num, 0.5f);
            }
        }
    }

    protected void RefreshCard()
    {
        cardUI.gameObject.SetActive(cardData != null);
        if (cardData != null)
        {
            cardUI.SetUIState(CardUI.CardUIState.Screen);
            // Each refresh renders from a fresh CardState built from the current data.
            cardUI.ApplyStateToUI(new CardState(cardData, null, true, false), null, null, null, null, null, CardUI.MasteryType.None, true, false, null, null, null);
        }
    }
}
