/*
 * Shows one of up to four icon variants for a map node from its enabled and visited flags, and
 * drives the hover, selection, frozen and enabled-effect visuals. SetState picks the icon and the
 * effect state, then reapplies the stored hover flag so the newly shown icon's animator matches
 * the last hover. Missing visited variants fall back to the plain enabled or disabled icon.
 */
using UnityEngine;

public class MapNodeIcon : MonoBehaviour
{
    [SerializeField] private GameObject enabledFxRoot;
    [SerializeField] private GameObject iconSprite_Enabled;
    [SerializeField] private GameObject iconSprite_Visited_Enabled;
    [SerializeField] private GameObject iconSprite_Visited_Disabled;
    [SerializeField] private GameObject iconSprite_Disabled;
    [SerializeField] private GameObject selectedIndicator;
    [SerializeField] private Animator frozenAnimator;
    [SerializeField] private ParticleSystem[] enabledEmittingParticles;
    
    private Animator enabledAnimator;
    private Animator visitedEnabledAnimator;

    private bool hovered;

    private void Awake()
    {
        SetSelected(false);        
    }

    public void SetState(bool enabled, bool visited)
    {
        // Effects are on only for enabled nodes not yet visited; an enabled, visited node turns
        // them off here, though the fallback below turns particle emission back on.
        EnableFX(enabled && !visited);
        
        if (!enabled)
        {
            if (visited && iconSprite_Visited_Disabled)
            {
                ShowIcon(iconSprite_Visited_Disabled);
            }
            else
            {
                ShowIcon(iconSprite_Disabled);
            }
        }
        else
        {
            if (visited)
            {
                if (iconSprite_Visited_Enabled)
                {
                    ShowIcon(iconSprite_Visited_Enabled);
                }
                else
                {
                    ShowIcon(iconSprite_Enabled);
                    // This re-enables the particle emission that EnableFX switched off above,
                    // while the effect root itself stays inactive.
                    EnableFXEmission();
                }
            }
            else
            {
                ShowIcon(iconSprite_Enabled);
            }
        }
        
        SetHovered(hovered);
    }

    public void SetHovered(bool hovered)
    {
        this.hovered = hovered;

        if (iconSprite_Enabled && iconSprite_Enabled.gameObject.activeSelf)
        {
            // Animators are fetched on first use and cached. Each is updated only while its sprite
            // is active.
            enabledAnimator = enabledAnimator ?? iconSprite_Enabled.GetComponent<Animator>();
            enabledAnimator.SetBool("Hovered", hovered);
        }
        
        if (iconSprite_Visited_Enabled && iconSprite_Visited_Enabled.gameObject.activeSelf)
        {
            visitedEnabledAnimator = visitedEnabledAnimator ?? iconSprite_Visited_Enabled.GetComponent<Animator>().OrNull();
            visitedEnabledAnimator?.SetBool("Hovered", hovered);
        }
    }

    public void SetSelected(bool selected)
    {
        selectedIndicator.OrNull()?.SetActive(selected);
    }

    public void SetFrozen(bool frozen, float transitionDuration = 0)
    {
        // Unfreeze fires only when thawing with a positive duration; a zero duration just clears
        // the Frozen bool.
        if (!frozen && transitionDuration > 0)
        {
            frozenAnimator.SetTrigger("Unfreeze");
        }
        frozenAnimator.SetBool("Frozen", frozen);
    }
    
    /// <summary>
    /// Every variant is hidden before the chosen one is shown, so at most one is active; null
    /// variants are skipped.
    /// </summary>
    private void ShowIcon(GameObject icon)
    {
        iconSprite_Enabled.OrNull()?.SetActive(false);
        iconSprite_Visited_Enabled.OrNull()?.SetActive(false);
        iconSprite_Visited_Disabled.OrNull()?.SetActive(false);
        iconSprite_Disabled.OrNull()?.SetActive(false);
        
        icon.OrNull()?.SetActive(true);
    }

    public void HideEnabledFX()
    {
        EnableFX(false);
    }

    private void EnableFX(bool enabled = true)
    {
        enabledFxRoot.SetActive(enabled);
        EnableFXEmission(enabled);
    }

    private void EnableFXEmission(bool enabled = true)
    {
        foreach (ParticleSystem particle in enabledEmittingParticles)
        {
            ParticleSystem.EmissionModule emission = particle.emission;
            emission.enabled = enabled;
        }
    }
}
