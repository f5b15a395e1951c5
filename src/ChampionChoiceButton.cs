/*
 * Wraps the button used to pick a champion and maps its activated and locked flags onto the button
 * state and icon color. While the button is locked, it also turns on a lock tooltip whose text
 * SetUnlockLevel fills with the unlock level.
 */
using LansaLix;
using UnityEngine;

public class ChampionChoiceButton : MonoBehaviour
{
    public GameUISelectableButton Button
    {
        get
        {
            return this.button;
        }
    }

    public void SetUnlockLevel(int unlockLevel)
    {
        // When no tooltip provider is assigned, OrNull yields null and the call is skipped.
        GameObjectUtil.OrNull<TooltipProviderComponent>(this.lockedTooltipProvider)?.SetTooltipLocalized(this.lockedTooltipTitleKey.Localize(null), LocalizationUtil.LocalizeWithNumberPlural(this.lockedTooltipFormatKey, unlockLevel), TooltipDesigner.TooltipDesignType.Default, false);
    }

    public void SetState(bool activated, bool locked)
    {
        // Locked takes precedence, so a button that is both locked and activated shows the Locked
        // state.
        if (locked)
        {
            this.button.SetState(GameUISelectableButton.State.Locked, false);
        }
        else
        {
            this.button.SetState(activated ? GameUISelectableButton.State.Activated : GameUISelectableButton.State.Normal, false);
        }
        // The alternate icon color appears only when the button is activated and not locked.
        this.iconColorSwapper.SetAlternativeColor(activated && !locked, 0f, DG.Tweening.Ease.Unset, 0f);
        if (this.lockedTooltipProvider)
        {
            // The lock tooltip is enabled only while the button is locked.
            this.lockedTooltipProvider.enabled = locked;
        }
    }

    
    [SerializeField]
    private GameUISelectableButton button;

    
    [SerializeField]
    private ColorSwapper iconColorSwapper;

    [Space]
    [SerializeField]
    private TooltipProviderComponent lockedTooltipProvider;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string lockedTooltipTitleKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string lockedTooltipFormatKey;
}
