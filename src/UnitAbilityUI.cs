/*
 * Shows a unit's ability indicator from a UnitAbilityUIState. Each availability case picks one
 * visual (active or inactive), decides whether to show the cooldown number, and chooses between
 * the normal and disabled inactive sprites; every case except the last turns the parent on, and
 * NoAbility or any unknown value hides everything. Hide only turns off the parent.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class UnitAbilityUI : MonoBehaviour
{
    [SerializeField]
    private GameObject unitAbilityParentGameObject;
    [SerializeField]
    private Transform unitAbilityInactive;
    [SerializeField]
    private TextMeshProUGUI unitAbilityCooldownTextAmount;
    [SerializeField]
    private Transform unitAbilityActive;

    [SerializeField]
    private Image unitAbilityInactiveImage;
    [SerializeField]
    private Sprite unitAbilityInactiveSprite;
    [SerializeField]
    private Sprite unitAbilityDisabledSprite;

    public Transform GetUnitAbilityActiveTransform()
    {
	    return unitAbilityActive;
	}

	// called by PlayerCharacterUI
    public void Hide()
	{
		unitAbilityParentGameObject.SetActive(false);
	}
	
	// called by PlayerCharacterUI
	public void Set(UnitAbilityUIState state)
	{
		// has no target sprite
		if (unitAbilityInactiveImage && unitAbilityInactiveSprite)
		{
			// Reset at the start of every call so a disabled sprite from an earlier state does not
			// stay on.
			unitAbilityInactiveImage.sprite = unitAbilityInactiveSprite;
		}

		switch (state.abilityAvailability)
		{
			case CharacterState.UnitAbilityAvailability.DeploymentPhase:
				unitAbilityParentGameObject.SetActive(true);
				unitAbilityCooldownTextAmount.gameObject.SetActive(false);
				unitAbilityInactive.gameObject.SetActive(true);
				unitAbilityActive.gameObject.SetActive(false);

				if (unitAbilityInactiveImage && unitAbilityDisabledSprite)
				{
					unitAbilityInactiveImage.sprite = unitAbilityDisabledSprite;
				}
				break;
			case CharacterState.UnitAbilityAvailability.CanActivate:
			// Both values show the same active visual.
			case CharacterState.UnitAbilityAvailability.HandFull:
				unitAbilityParentGameObject.SetActive(true);
				unitAbilityInactive.gameObject.SetActive(false);
				unitAbilityActive.gameObject.SetActive(true);
				break;
			case CharacterState.UnitAbilityAvailability.Cooldown:
				unitAbilityParentGameObject.SetActive(true);
				unitAbilityCooldownTextAmount.gameObject.SetActive(true);
				// Shows the cooldown stack count, for example "2", over the inactive visual.
				TextMeshProHelper.SetTextSafe(unitAbilityCooldownTextAmount,  $"{state.cooldown}");
				// has no target sprite
				unitAbilityInactive.gameObject.SetActive(true);
				unitAbilityActive.gameObject.SetActive(false);
				break;
			case CharacterState.UnitAbilityAvailability.Disabled:
				unitAbilityParentGameObject.SetActive(true);

				// A silenced unit with a cooldown shows its number, for example "3"; any other
				// disabled unit shows the disabled sprite with no number.
				if (state.hasCooldown && state.isSilenced)
				{
					unitAbilityCooldownTextAmount.gameObject.SetActive(true);
					TextMeshProHelper.SetTextSafe(unitAbilityCooldownTextAmount,  $"{state.cooldown}");
				}
				else
				{
					unitAbilityCooldownTextAmount.gameObject.SetActive(false);

					// has no target sprite
					if (unitAbilityInactiveImage && unitAbilityDisabledSprite)
					{
						unitAbilityInactiveImage.sprite = unitAbilityDisabledSprite;
					}
				}

				unitAbilityInactive.gameObject.SetActive(true);
				unitAbilityActive.gameObject.SetActive(false);
				break;
			case CharacterState.UnitAbilityAvailability.NoAbility:
			// NoAbility and any unlisted value hide all three objects.
			default:
				unitAbilityInactive.gameObject.SetActive(false);
				unitAbilityActive.gameObject.SetActive(false);
				unitAbilityParentGameObject.SetActive(false);
				break;
		}
	}
}
