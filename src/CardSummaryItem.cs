/*
 * Shows one card entry in a summary list: its title, a localized count for duplicates, and a row
 * of upgrade icons. Set stores the card state and lock flag in public properties that the hover
 * preview reads. Clear hides the item and drops the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CardSummaryItem : MonoBehaviour, IDataView<CardSummaryItem.Data>, IDataViewBase
{
    public struct Data
    {
        public CardState cardState;

        public int count;

        public bool locked;
    }

    public RectTransform RectTransform => rt;

    public IGameUIComponent SelectableUI => button;

    public CardState CardState { get; private set; }

    public bool Locked { get; private set; }

    [SerializeField]
    [AssertNotNull]
    private RectTransform rt;

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton button;

    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI nameLabel;

    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI countLabel;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string countFormatKey = string.Empty;

    [SerializeField]
    [AssertNotNull]
    private LayoutGroup upgradesLayout;

    [SerializeField]
    [AssertNotNull]
    private LayoutGroup cardItemLayout;

    private const int PADDINGUPGRADES = 3;

    private const int PADDINGNOUPGRADES = 0;

    public void Set(Data data, int index)
    {
        base.gameObject.SetActive(value: true);
        CardState = data.cardState;
        Locked = data.locked;
        TextMeshProHelper.SetTextSafe(nameLabel, data.cardState.GetTitle());
        // The count appears only for two or more copies. For example, count 3 fills the localized
        // format with 3, while a count of 1 or less keeps the label hidden.
        countLabel.gameObject.SetActive(data.count > 1);
        if (data.count > 1)
        {
            TextMeshProHelper.SetTextSafe(countLabel, string.Format(countFormatKey.Localize(), data.count));
        }
        // A card without modifiers falls back to an empty list. Only upgrades whose ShouldShowIcon
        // is true add an icon, so a card whose upgrades all hide their icons counts as having
        // none.
        List<Sprite> list = (from upgrade in (data.cardState.GetCardStateModifiers()?.GetCardUpgrades() ?? Array.Empty<CardUpgradeState>().ToList()).Where((CardUpgradeState upgrade) => upgrade.ShouldShowIcon())
                             select upgrade.GetUpgradeIcon()).ToList();
        bool flag = !list.IsNullOrEmpty();
        upgradesLayout.gameObject.SetActive(flag);
        cardItemLayout.padding.top = (flag ? 3 : 3);
        // Bottom padding is 3 when upgrade icons are shown and 0 when they are not, which closes
        // the gap left by the hidden upgrades row.
        cardItemLayout.padding.bottom = (flag ? 3 : 0);
        if (flag)
        {
            // The layout is filled only when it is visible, so a hidden layout keeps the icons it
            // was given earlier.
            upgradesLayout.PopulateViewList<Sprite, SettableImage>(list);
        }
    }

    public void Clear()
    {
        base.gameObject.SetActive(value: false);
        // A null CardState makes the preview treat this entry as having no card.
        CardState = null;
    }
}
