/*
 * Builds the label of a purchase button. The label shows a gold amount, optionally followed by a
 * pyre health cost, colored by affordability and wrapped in a localized format picked from the
 * deck mode, with a free key used at zero cost. Each setter stores its piece of state and calls
 * Refresh, which rebuilds the whole text. ShowAlternateText replaces the label until a gold
 * SetValue clears it. Affordability also switches the button between its Default and Disabled
 * states.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BuyButton : MonoBehaviour, IGameUISubComponent
{
    [SerializeField]
    private TMP_Text label;

    [SerializeField]
    private Color defaultTextColor = Color.white;

    [SerializeField]
    private Color unaffordableTextColor = new Color(1f, 0.3f, 0.3f);

    [SerializeField]
    private Color disabledTextColor = new Color(1f, 1f, 1f, 0.5f);

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string freeKey = string.Empty;

    private DeckScreen.Mode deckMode;

    private GameUISelectableButton _button;

    private int cost;

    private int pyreHealthCost;

    private string alternateText;

    /// <summary>
    /// Starts as default Color, which Refresh treats as unset and replaces with defaultTextColor.
    /// </summary>
    private Color costColor;

    private bool overrideInteractable;

    /// <summary>
    /// {0} is the amount and {1} an RGBA hex color.
    /// </summary>
    private const string iconFormat = "<color=#{1}>{0}</color><sprite name=\"Gold\">";

    /// <summary>
    /// {2} is the pyre health cost, drawn in the same color {1} as the gold.
    /// </summary>
    private const string iconFormatWithPyreDamage = "<color=#{1}>{0}</color><sprite name=\"Gold\">  <color=#{1}>{2}</color><sprite name=\"Health\">";

    private const string ConfirmCostButtonLabelFallbackKey = "ScreenMerchant_BuyButtonLabel";

    /// <summary>
    /// Modes listed here use their own key whatever the cost; other modes use the free key at cost
    /// 0, else the buy key.
    /// </summary>
    private Dictionary<DeckScreen.Mode, string> ConfirmCostButtonLabelKeys = new Dictionary<DeckScreen.Mode, string>
    {
        {
            DeckScreen.Mode.Purge,
            "ScreenMerchant_PurgeButtonLabel"
        },
        {
            DeckScreen.Mode.CardDuplication,
            "ScreenMerchant_DupeButtonLabel"
        }
    };

    /// <summary>
    /// Resolved from the same GameObject on first access and cached.
    /// </summary>
    public GameUISelectableButton button => _button ?? (_button = GetComponent<GameUISelectableButton>());

    public bool Interactable
    {
        get
        {
            // Reading asks the button whether it can be activated, while writing sets its state,
            // so a read reflects the button, not the last value written.
            if (!overrideInteractable)
            {
                return button != null && button.CanBeActivated();
            }
            return true;
        }
        set
        {
            GameObjectUtil.OrNull(button)?.SetState(value ? GameUISelectableButton.State.Default : GameUISelectableButton.State.Disabled);
        }
    }

    public void SetValue(int value, MerchantData.Currency currency)
    {
        // Only gold changes the label; other currencies are ignored.
        if (currency == MerchantData.Currency.Gold)
        {
            SetGold(value);
        }
    }

    private void SetGold(int gold)
    {
        cost = gold;
        // Clearing the alternate text means a new gold price brings the cost display back.
        alternateText = null;
        Refresh();
    }

    public void SetPyreHealthCost(int pyreHealth)
    {
        pyreHealthCost = pyreHealth;
        Refresh();
    }

    public void HandleGoldChanged(int newGold)
    {
        // Example: with cost 50, gold 49 is unaffordable and gold 50 is affordable.
        SetAffordable(newGold >= cost);
    }

    public void SetAffordable(bool affordable)
    {
        Interactable = affordable;
        costColor = (affordable ? defaultTextColor : unaffordableTextColor);
        Refresh();
    }

    public void ShowAlternateText(string text)
    {
        alternateText = text;
        Refresh();
    }

    public void SetDeckMode(DeckScreen.Mode deckMode)
    {
        this.deckMode = deckMode;
    }

    private string GetFormatKeyForDeckMode()
    {
        if (ConfirmCostButtonLabelKeys.TryGetValue(deckMode, out var value))
        {
            return value;
        }
        if (cost == 0)
        {
            return freeKey;
        }
        return "ScreenMerchant_BuyButtonLabel";
    }

    private void Refresh()
    {
        if (!string.IsNullOrEmpty(alternateText))
        {
            label.SetTextSafe(alternateText);
            // Alternate text ignores costColor and is colored only by whether the button is
            // interactable.
            label.color = (Interactable ? defaultTextColor : disabledTextColor);
            return;
        }
        if (costColor == default(Color))
        {
            costColor = defaultTextColor;
        }
        // Example: cost 50 in white gives <color=#FFFFFFFF>50</color> followed by the gold sprite.
        string text = string.Format("<color=#{1}>{0}</color><sprite name=\"Gold\">", cost, ColorUtility.ToHtmlStringRGBA(costColor));
        if (pyreHealthCost > 0)
        {
            text = string.Format("<color=#{1}>{0}</color><sprite name=\"Gold\">  <color=#{1}>{2}</color><sprite name=\"Health\">", cost, ColorUtility.ToHtmlStringRGBA(costColor), pyreHealthCost);
        }
        // The localized format receives the cost markup as {0}.
        text = string.Format(GetFormatKeyForDeckMode().Localize(), text);
        label.SetTextSafe(text);
        label.color = costColor;
    }
}
