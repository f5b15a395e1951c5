/*
 * Wraps the sibling GameUISelectableButton and its interactable flag, and swaps the button's
 * content for a spinner while work is pending.
 */
using UnityEngine;
using LansaLix;

[RequireComponent(typeof(GameUISelectableButton))]
public class ProcessingSpinnerButton : MonoBehaviour
{
    [SerializeField] private GameObject content;
    [SerializeField] private Spinner loadingSpinner;

    private GameUISelectableButton _button;
    /// <summary>
    /// The button is looked up on first use and then cached.
    /// </summary>
    public GameUISelectableButton Button => _button ??= GetComponent<GameUISelectableButton>();

    public bool Interactable
    {
        get => Button.interactable;
        set => Button.interactable = value;
    }

    public void ToggleSpinner(bool active)
    {
        loadingSpinner.OrNull()?.Toggle(active);
        content.OrNull()?.SetActive(!active);
    }
}
