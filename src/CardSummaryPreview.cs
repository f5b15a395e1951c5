/*
 * Hover preview for a card summary entry. Show places it next to the entry and switches the cursor
 * to the examine style. It then either shows a locked tooltip or renders the entry's card in a
 * non-interactive card view. Hide deactivates it and restores the default cursor, so each Show
 * needs a matching Hide.
 */
using LansaLix;
using UnityEngine;

public sealed class CardSummaryPreview : PreviewTooltip
{
    [SerializeField]
    private CardUI cardUI;

    [SerializeField]
    private TooltipContainer lockedTooltip;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string lockedTooltipBodyKey;

    private RectTransform _rectTransform;

    /// <summary>
    /// The RectTransform is looked up on first use and cached.
    /// </summary>
    protected override RectTransform PreviewRectTransform => _rectTransform ?? (_rectTransform = GetComponent<RectTransform>());

    public void Show(CardSummaryItem cardItem, SaveManager saveManager)
    {
        base.gameObject.SetActive(value: true);
        InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Examine);
        RectTransform component = cardItem.GetComponent<RectTransform>();
        Place(component);
        bool flag = cardItem.CardState != null;
        // The card shows only for an unlocked entry that has a state. A locked entry shows the
        // tooltip instead, and an entry without state shows neither.
        cardUI.SetCardVisible(flag && !cardItem.Locked);
        lockedTooltip.gameObject.SetActive(cardItem.Locked);
        if (cardItem.Locked)
        {
            lockedTooltip.ShowNewTooltip(new TooltipContent(null, lockedTooltipBodyKey.Localize(), TooltipDesigner.TooltipDesignType.Default));
        }
        else if (flag)
        {
            cardUI.ResetFocus();
            // Focus is reset before the new state is applied, then set again with tooltips on and
            // lore tooltips off.
            cardUI.ApplyStateToUI(new CardUI.StateParams
            {
                cardState = cardItem.CardState,
                uiState = CardUI.CardUIState.Screen,
                saveManager = saveManager
            });
            cardUI.SetFocus(null, showTooltips: true, CardTooltipContainer.LoreTooltipSetting.Never);
            cardUI.EnableInteractivity(isInteractive: false);
        }
    }

    public void Hide()
    {
        base.gameObject.SetActive(value: false);
        InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
    }
}
