/*
 * Shows whether battle preview is on for the current save, using an icon, a rebuilt tooltip and a
 * button background that also marks when the save's setting differs from the preferences.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GameUISelectableButton))]
public sealed class BattlePreviewUI : MonoBehaviour, ITooltipRehoverable
{
    [SerializeField] private Image battlePreviewIcon = null;
    [SerializeField] private Sprite disabledIcon = null;
    [SerializeField] private Sprite enabledIcon = null;

    [Space]
    [SerializeField] private Image buttonBackground = null;
    [SerializeField] private Sprite buttonBackgroundSprite = null;
    [SerializeField] private Sprite buttonActiveSprite = null;
    [SerializeField] private Sprite buttonTempHoverSprite = null;

    [Space]
    [SerializeField, LocalizedTextKey] private string tooltipTitleKey;
    [SerializeField, LocalizedTextKey] private string tooltipDescriptionKey;
    [SerializeField, LocalizedTextKey] private string tooltipEnabledKey;
    [SerializeField, LocalizedTextKey] private string tooltipDisabledKey;
    
    public IGameUIComponent gameUISelectable { get; private set; }

    public TooltipProviderComponent tooltipProvider { get; private set; }

    void Start()
    {
        // Both components are cached here, so a Set call made before Start skips the tooltip
        // because tooltipProvider is still null.
        gameUISelectable = GetComponent<IGameUIComponent>();
        tooltipProvider = GetComponent<TooltipProviderComponent>();
    }

    public void Set(bool savePreviewEnabled, bool preferencesPreviewEnabled)
    {
        battlePreviewIcon.sprite = savePreviewEnabled ? enabledIcon : disabledIcon;

        string enabledStatusKey = savePreviewEnabled ? tooltipEnabledKey : tooltipDisabledKey;
        if (tooltipProvider != null)
        {
            // Cleared first so each call leaves exactly one tooltip.
            tooltipProvider.ClearTooltips();
            string title = LocalizationExtensions.Localize(tooltipTitleKey);
            // The description text is used as a format string, and its {0} receives the localized
            // enabled or disabled status.
            string desc = string.Format(LocalizationExtensions.Localize(tooltipDescriptionKey), LocalizationExtensions.Localize(enabledStatusKey));
            tooltipProvider.AddTooltip(new TooltipContent(title, desc));
        }
       
        // Save on with preferences off gives the temporary hover sprite, both on gives the active
        // sprite, and save off gives the plain background whatever the preferences are.
        if(savePreviewEnabled)
        {
            buttonBackground.sprite = savePreviewEnabled != preferencesPreviewEnabled ? buttonTempHoverSprite : buttonActiveSprite;
        }
        else
        {
            buttonBackground.sprite = buttonBackgroundSprite;
        }
    }
}
