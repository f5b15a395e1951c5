using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A lock button is a GameUIButton that can also display a locked state.
/// This might be done by just changing the colors of the button when locked,
/// or by displaying a locked root object.
/// </summary>
public class LockedButton
	: MonoBehaviour
{
	[SerializeField]
	private LansaLix.GameUISelectableButton button;
	[SerializeField]
	private SpriteSwapper backgroundSpriteSwapper;
	[SerializeField]
	private LansaLix.ColorSwapper backgroundColorSwapper;
	[SerializeField]
	private GameObject contentRoot;
	[SerializeField]
	private GameObject lockedRoot;
	[SerializeField]
	private Graphic fadeWhenLocked;

	private bool locked;
	private bool hideLock;

	public LansaLix.GameUISelectableButton Button => button;

	/// <summary>
	/// Disabling the button stops it responding while locked; each visual is optional and is
	/// skipped when unassigned.
	/// </summary>
	public void SetLocked(bool locked)
	{
		this.locked = locked;

		button.enabled = !locked;
		backgroundSpriteSwapper.OrNull()?.SetAlternativeSprite(locked);
		backgroundColorSwapper.OrNull()?.SetAlternativeColor(locked);

		if (fadeWhenLocked)
		{
			// Locked graphics drop to a quarter of their alpha, for example from 1 to 0.25.
			fadeWhenLocked.color = fadeWhenLocked.color.SetAlpha(locked ? 0.25f : 1f);
		}

		contentRoot.OrNull()?.SetActive(!locked);

		RefreshLockedRootVisibility();
	}

	public void HideLock(bool hideLock)
	{
		this.hideLock = hideLock;

		RefreshLockedRootVisibility();
	}

	private void RefreshLockedRootVisibility()
	{
		// The locked root shows only when the button is locked and the lock has not been hidden,
		// so the call order of SetLocked and HideLock does not matter.
		lockedRoot.OrNull()?.SetActive(locked && !hideLock);
	}
}
