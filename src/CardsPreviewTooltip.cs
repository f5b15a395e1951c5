/*
 * Shows a row of card previews for a list of cards and places the row next to an optional target.
 * Show rebuilds the preview views only when the card sequence differs from the one last shown, and
 * it records that sequence in shownCards. Hide clears the record, so the next Show rebuilds even
 * for the same cards. ShowTooltips and HideTooltips forward to every view built by the last
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class CardsPreviewTooltip : PreviewTooltip
{
    /// <summary>
    /// This reflects the last rebuilt view list, which Hide does not clear.
    /// </summary>
    public bool HasRewardDetailsUIs
    {
        get
        {
            return this.rewardDetailsUIs.Count > 0;
        }
    }

    public void Show(IReadOnlyList<CardData> cards, SaveManager saveManager, RectTransform target = null)
    {
        base.gameObject.SetActive(true);
        // The comparison is element by element and in order, so the same cards in a new order
        // still trigger a rebuild.
        if (!this.shownCards.SequenceEqual(cards))
        {
            // The list is borrowed from a pool, and disposing the using block hands it back.
            using (GenericPools.GetList<RewardDetailsUI.RewardPreviewData>(out List<RewardDetailsUI.RewardPreviewData> rewardPreviewDataList))
            {
                rewardPreviewDataList.AddRange(from cardData in cards
                                               select new RewardDetailsUI.RewardPreviewData
                                               {
                                                   previewType = StoryChoiceData.PreviewType.Card,
                                                   dataKey = cardData.GetAssetKey(),
                                                   saveManager = saveManager
                                               });
                // The returned views are kept so that ShowTooltips and HideTooltips can reach
                // them.
                this.rewardDetailsUIs = GameObjectUtil.PopulateViewList<RewardDetailsUI.RewardPreviewData, RewardDetailsUI>(this.cardLayout, rewardPreviewDataList, true, null);
                this.shownCards.Clear();
                this.shownCards.AddRange(cards);
            }
        }
        // Placement needs both a target and placeCardPreview enabled; otherwise the tooltip keeps
        // its current position.
        if (target != null && this.placeCardPreview)
        {
            this.Place(target);
        }
    }

    public void Hide()
    {
        base.gameObject.SetActive(false);
        // Clearing the record makes the next Show rebuild its views.
        this.shownCards.Clear();
    }

    public void ShowTooltips()
    {
        foreach (RewardDetailsUI rewardDetailsUI in this.rewardDetailsUIs)
        {
            rewardDetailsUI.ShowCardUITooltip();
        }
    }

    public void HideTooltips()
    {
        foreach (RewardDetailsUI rewardDetailsUI in this.rewardDetailsUIs)
        {
            rewardDetailsUI.HideCardUITooltip();
        }
    }

    
    [SerializeField]
    private bool placeCardPreview = true;

    
    private readonly List<CardData> shownCards = new List<CardData>();

    
    [SerializeField]
    private LayoutGroup cardLayout;

    
    private List<RewardDetailsUI> rewardDetailsUIs = new List<RewardDetailsUI>();
}
