using LansaLix;
using UnityEngine;

/// <summary>
/// The HUD count of forge points, with the toggle that turns forging on played cards on and off.
/// Shown in battle when the deck has a forge effect.
/// </summary>
public class ForgePointsUI : HudCountUI
{
    [SerializeField]
    private GameUISelectableButton forgingToggleButton;

    [SerializeField, Tooltip("Shown while forging is on.")]
    private GameObject forgingActiveIndicator;

    public bool ShouldShowUI(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager)
    {
        if (saveManager.GetGameSequence() != SaveData.GameSequence.InBattle)
        {
            return false;
        }
        return playerManager.GetHasForgeCardEffect();
    }

    /// <summary>
    /// Shows the points at once, with no animation.
    /// </summary>
    public void SetForgePoints(int forgePoints, SaveManager saveManager)
    {
        Set(forgePoints, saveManager);
    }

    /// <summary>
    /// Animates the count to the new value.
    /// </summary>
    public void HandleForgedPointsChanged(int newValue, int prevValue)
    {
        ChangeCount(newValue);
    }

    public void SetStateForgingActive(bool isActive)
    {
        forgingActiveIndicator.OrNull()?.SetActive(isActive);
    }

    public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        return forgingToggleButton != null && forgingToggleButton.TryTrigger(mapping, triggeredUI, triggeredMappingID);
    }

    public GameUISelectableButton GetForgingToggleButton()
    {
        return forgingToggleButton;
    }
}
