/*
 * Shows the current difficulty tier as an icon through DifficultyTierUI and as a localized name,
 * and turns a press of its edit button into a signal. Initialize reads the tier from the metagame
 * save and passes it to Set. The owning screen calls ApplyScreenInput with each input event.
 */
using LansaLix;
using DG.Tweening;
using TMPro;
using UnityEngine;

public sealed class DifficultyTierInfoUI : MonoBehaviour
{
    [Space]
    [SerializeField, LocalizedTextKey] string difficulty1NameKey = string.Empty;
    [SerializeField, LocalizedTextKey] string difficulty2NameKey = string.Empty;
    [SerializeField, LocalizedTextKey] string difficulty3NameKey = string.Empty;

    [Header("Required Fields")]
    [SerializeField, AssertNotNull] TextMeshProUGUI difficultyLabel;
    [SerializeField, AssertNotNull] DifficultyTierUI difficultyTierUI;

    [SerializeField] GameUISelectableButton editDifficultyTierButton;

    /// <summary>
    /// Dispatched when ApplyScreenInput sees the edit button trigger. Listeners decide what editing
    /// does.
    /// </summary>
    public readonly Signal EditButtonTriggeredSignal = new Signal();

    /// <summary>
    /// Starts at 1 until Initialize or Set overwrites it.
    /// </summary>
    public int CurrentDifficultyTier
    {
        get; set;
    } = 1;

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        // Can be null, since this field carries no null assertion.
        return editDifficultyTierButton;
    }

    public void Initialize(SaveManager saveManager)
    {
        CurrentDifficultyTier = saveManager.GetMetagameSave().GetCurrentRegionRunDifficultyTier();
        Set(CurrentDifficultyTier);
    }

    public void Set(int currentTier)
    {
        CurrentDifficultyTier = currentTier;
        difficultyTierUI.SetLevel(currentTier);
        // Example: tier 2 shows difficulty2NameKey localized, while tier 0, 4 or -1 falls through
        // to string.Empty.
        difficultyLabel.SetTextSafe(currentTier == 1 ? difficulty1NameKey.Localize() :
                                    currentTier == 2 ? difficulty2NameKey.Localize() :
                                    currentTier == 3 ? difficulty3NameKey.Localize() : string.Empty, true);
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // An inactive object returns false, so another handler can take the input.
        if (!gameObject.activeSelf)
            return false;

        // The null check is needed because the edit button field is optional.
        if (editDifficultyTierButton != null && editDifficultyTierButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            EditButtonTriggeredSignal.Dispatch();
            return true;
        }

        switch (triggeredMappingID)
        {
            case InputManager.Controls.PointerEnter:
                // The hover sound plays only when the pointer enters the edit button itself. The
                // method still returns false, so hovering is not consumed.
                if(triggeredUI != null && triggeredUI.IsGameUIComponent(editDifficultyTierButton))
                {
                    SoundManager.PlaySfxSignal.Dispatch("UI_HighlightNormal");
                }
                break;
            case InputManager.Controls.PointerExit:
            default:
                break;
        }

        return false;
    }
}
