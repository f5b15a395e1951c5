using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The HUD button that shows and toggles the game speed, with a tooltip that names it.
/// </summary>
[RequireComponent(typeof(GameUISelectableButton))]
public sealed class GameSpeedUI : MonoBehaviour, ITooltipRehoverable
{
    [Serializable]
    private struct SpeedDisplay
    {
        public SaveManager.GameSpeed speed;
        public Sprite icon;
        [LocalizedTextKey] public string nameKey;
    }

    [SerializeField] private Image speedIcon = null;
    [SerializeField] private List<SpeedDisplay> speedDisplays = new List<SpeedDisplay>();

    [Space]
    [SerializeField] private Image buttonBackground = null;
    [SerializeField] private Sprite buttonBackgroundSprite = null;
    [SerializeField] private Sprite buttonTempHoverSprite = null;

    [Space]
    [SerializeField, LocalizedTextKey] private string tooltipTitleKey;
    [SerializeField, LocalizedTextKey] private string tooltipDescriptionKey;

    public IGameUIComponent gameUISelectable { get; private set; }

    public TooltipProviderComponent tooltipProvider { get; private set; }

    void Start()
    {
        gameUISelectable = GetComponent<IGameUIComponent>();
        tooltipProvider = GetComponent<TooltipProviderComponent>();
    }

    /// <summary>
    /// The icon and tooltip show the run's speed. The background uses the temporary-hover sprite
    /// while the run's speed differs from the one in the preferences.
    /// </summary>
    public void Set(SaveManager.GameSpeed saveSpeed, SaveManager.GameSpeed preferencesSpeed)
    {
        int index = speedDisplays.FindIndex(display => display.speed == saveSpeed);
        if (index >= 0)
        {
            speedIcon.sprite = speedDisplays[index].icon;
        }

        // tooltipProvider is set in Start, so calls made before Start skip the tooltip update.
        if (tooltipProvider != null)
        {
            tooltipProvider.ClearTooltips();
            string title = LocalizationExtensions.Localize(tooltipTitleKey);
            string speedName = index >= 0 ? LocalizationExtensions.Localize(speedDisplays[index].nameKey) : saveSpeed.ToString();
            string desc = string.Format(LocalizationExtensions.Localize(tooltipDescriptionKey), speedName);
            tooltipProvider.AddTooltip(new TooltipContent(title, desc));
        }

        buttonBackground.sprite = saveSpeed != preferencesSpeed ? buttonTempHoverSprite : buttonBackgroundSprite;
    }
}
