/*
 * Shows an energy count in a text field, playing a gain sound and an ember particle effect when
 * the value rises, and switches navigation on an attached selectable.
 */
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class EnergyUI : MonoBehaviour
{
    [SerializeField]
    private Image background;

    [SerializeField]
    private TMP_Text count;

    [SerializeField]
    private ParticleSystem gainEmberVfx;

    [SerializeField]
    private GameUISelectableWithNavigation gameUISelectable;

    /// <summary>
    /// Holds the last value shown and starts at 0, so the first positive value counts as a gain.
    /// </summary>
    private int currentEnergy;

    public void SetEnergy(int setEnergy, bool suppressFx)
    {
        Log.Assert(setEnergy >= 0, LogGroups.UI, "");
        // Only increases trigger feedback: 2 to 3 plays the effect, while 3 to 2 or 3 to 3 does
        // not.
        if (setEnergy > currentEnergy && !suppressFx)
        {
            SoundManager.PlaySfxSignal.Dispatch("UI_EmberGain");
            gainEmberVfx.OrNull()?.Play();
        }
        currentEnergy = setEnergy;
        count.SetTextSafe(currentEnergy.ToString());
    }

    public void ToggleNavigation(bool isActive)
    {
        if (gameUISelectable != null)
        {
            gameUISelectable.ToggleNavigation(isActive);
            gameUISelectable.interactable = isActive;
            gameUISelectable.enabled = isActive;
        }
    }
}
