/*
 * Checks every frame whether the Button's interactable flag has changed, and when it has, swaps
 * the label to the localized interactable or disabled text.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ChangeButtonLabelWhenInteractable : MonoBehaviour
{
    private Button button
    {
        get
        {
            // The Button is fetched on first use and cached.
            return this._button ?? (this._button = base.GetComponent<Button>());
        }
    }

    protected void Update()
    {
        // The cached flag starts false, so a button that begins interactable has its label set on
        // the first frame, while one that begins non-interactable keeps its authored label until
        // the flag changes.
        if (this.button.interactable != this._interactable)
        {
            this._interactable = this.button.interactable;
            this.label?.SetTextSafe((this._interactable ? this.interactableTextKey : this.disabledTextKey).Localize(null), true);
        }
    }

    [SerializeField]
    private TMP_Text label;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string interactableTextKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string disabledTextKey;

    private Button _button;

    private bool _interactable;
}
