/*
 * Shows the battle's wave counter in one of three modes: a deployment label for wave zero, the
 * current wave number, or the number of waves remaining. Set chooses the mode. Each helper writes
 * both labels, shows or hides the object and switches the deployment tooltip, which is interactive
 * only during deployment.
 */
using Febucci.UI;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class BattleTurnCounter : MonoBehaviour {
    
    /// <summary>
    /// The defaults are localization keys, and the inspector can override them.
    /// </summary>
    [SerializeField, LocalizedTextKey] private string wavesRemainingKey = "Hud_WavesRemaining";
    [SerializeField, LocalizedTextKey] private string currentWaveTotalKey = "Hud_CurrentWaveTotal";
    [SerializeField, LocalizedTextKey] private string wavesDeploymentKey = "Hud_WavesDeployment";
    [SerializeField, LocalizedTextKey] private string deploymentPhaseTooltipKey = "Hud_WavesDeploymentTooltip";
    
    [SerializeField] private TMP_Text textLabel = null;
    [SerializeField] private TMP_Text countLabel = null;

    /// <summary>
    /// The tooltip and this selectable are always switched together, and only when both are
    /// assigned.
    /// </summary>
    [SerializeField] private GameUISelectableWithNavigation deploymentPhaseSelectable = null;
    [SerializeField] private TooltipProviderComponent tooltipProvider = null;

    public void Set(int currentWave, int totalWaves, bool showCurrentWaveOnly) {
        
        // Wave zero always means deployment, whatever showCurrentWaveOnly says.
        if (currentWave == 0)
        {
            SetDeploymentPhase();
            
            if (deploymentPhaseSelectable != null && tooltipProvider != null)
            {
                tooltipProvider.enabled = true;
                deploymentPhaseSelectable.interactable = true;
                tooltipProvider.SetTooltipLocalized(
                    string.Empty, 
                    LocalizationExtensions.Localize(deploymentPhaseTooltipKey));
            }
        }
        else
        {
            if (showCurrentWaveOnly)
            {
                SetCurrentWaveTotal(currentWave);
                
                if (deploymentPhaseSelectable != null && tooltipProvider != null)
                {
                    tooltipProvider.enabled = false;
                    deploymentPhaseSelectable.interactable = false;
                }
            }
            else
            {
                SetCountdown(currentWave, totalWaves);
                
                if (deploymentPhaseSelectable != null && tooltipProvider != null)
                {
                    tooltipProvider.enabled = false;
                    deploymentPhaseSelectable.interactable = false;
                }
            }
        }
    }

    private void SetDeploymentPhase()
    {
        gameObject.SetActive(true);
        textLabel.SetTextSafe(LocalizationExtensions.Localize(wavesDeploymentKey));
        // The count label is cleared because deployment has no number to show.
        countLabel.SetTextSafe(string.Empty);
        
        if (deploymentPhaseSelectable != null && tooltipProvider != null)
        {
            tooltipProvider.enabled = true;
            deploymentPhaseSelectable.interactable = true;
            tooltipProvider.SetTooltipLocalized(
                string.Empty, 
                LocalizationExtensions.Localize(deploymentPhaseTooltipKey));
        }
    }

    private void SetCurrentWaveTotal(int currentWave)
    {
        gameObject.SetActive(true);
        textLabel.SetTextSafe(LocalizationExtensions.Localize(currentWaveTotalKey));
        // The count shows the current wave itself rather than a remainder.
        countLabel.SetTextSafe(LocalizationUtil.FormatNumber(currentWave));
        
        if (deploymentPhaseSelectable != null && tooltipProvider != null)
        {
            tooltipProvider.enabled = false;
            deploymentPhaseSelectable.interactable = false;
        }
    }

    private void SetCountdown(int currentWave, int totalWaves)
    {
        // Wave 3 of 5 shows 2; wave 5 of 5 leaves 0 and hides the counter, and a total of -1 hides
        // it too.
        int wavesLeft = totalWaves - currentWave;
        bool show = wavesLeft > 0 && totalWaves != -1;
        // This is the only mode that can hide the whole object; the others always activate it.
        gameObject.SetActive(show);
        if (show)
        {
            textLabel.SetTextSafe(LocalizationExtensions.Localize(wavesRemainingKey));
            countLabel.SetTextSafe(LocalizationUtil.FormatNumber(wavesLeft));
        }
        
        if (deploymentPhaseSelectable != null && tooltipProvider != null)
        {
            tooltipProvider.enabled = false;
            deploymentPhaseSelectable.interactable = false;
        }
    }
}
