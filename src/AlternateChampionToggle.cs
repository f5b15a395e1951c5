/*
 * Drives a two-position toggle that chooses between champion index 0 and the alternate champion at
 * index 1. Input on the toggle button flips the index, redraws the toggle and icon through
 * Refresh, and then dispatches championSelectedSignal with the new index. SetIndex redraws without
 * dispatching, so callers can set the state without echoing a selection. SetLocked shows the
 * locked root, hides the unlocked-only objects, turns off the card preview trigger and fills the
 * lock tooltip with the unlock level.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class AlternateChampionToggle : MonoBehaviour
{
    public int currentIndex { get; private set; }

    
    public void SetLocked(bool locked, int unlockLevel)
    {
        this.lockedRoot.SetActive(locked);
        using (List<GameObject>.Enumerator enumerator = this.showWhenUnlocked.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                enumerator.Current.SetActive(!locked);
            }
        }
        // The preview trigger is looked up on the first SetLocked call and reused after that.
        this.cardPreviewTrigger = (this.cardPreviewTrigger ?? base.GetComponent<ClassCardPreviewTrigger>());
        if (this.cardPreviewTrigger)
        {
            this.cardPreviewTrigger.enabled = !locked;
        }
        if (locked)
        {
            this.lockedTooltipProvider.SetTooltipLocalized(this.lockedTooltipTitleKey.Localize(null), LocalizationUtil.LocalizeWithNumberPlural(this.lockedTooltipFormatKey, unlockLevel), TooltipDesigner.TooltipDesignType.Default, false);
        }
    }

    public void SetIndex(int index)
    {
        this.currentIndex = index;
        this.Refresh();
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (this.toggleButton.TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false))
        {
            // Subtracting from 1 flips 0 to 1 and 1 to 0, so the flip only works for indices 0 and
            // 1.
            this.SetIndex(1 - this.currentIndex);
            // The dispatch comes after SetIndex, so listeners read the updated index.
            this.championSelectedSignal.Dispatch(this.currentIndex);
            return true;
        }
        return false;
    }

    private void Refresh()
    {
        // Any index above 0 counts as the alternate champion.
        bool flag = this.currentIndex > 0;
        // The XOR mirrors the visual side: with alternateChampionOnRight set, index 1 gives isOn
        // false and index 0 gives isOn true.
        this.toggleButton.isOn = (flag ^ this.alternateChampionOnRight);
        this.exileIcon.SetAlternativeColor(flag, 0f, DG.Tweening.Ease.Unset, 0f);
    }

    
    [SerializeField]
    private GameUISelectableToggle toggleButton;

    [SerializeField]
    private bool alternateChampionOnRight;

    [SerializeField]
    private ColorSwapper exileIcon;

    [Space]
    [SerializeField]
    private TooltipProviderComponent lockedTooltipProvider;

    [SerializeField]
    private GameObject lockedRoot;

    [SerializeField]
    private List<GameObject> showWhenUnlocked;

    [Space]
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string lockedTooltipTitleKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string lockedTooltipFormatKey;

    
    public Signal<int> championSelectedSignal = new Signal<int>();

    
    private ClassCardPreviewTrigger cardPreviewTrigger;
}
