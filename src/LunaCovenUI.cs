/*
 * Shows the current moon phase during battle as a label, an icon, a tooltip and one of two phase
 * effect roots. The icon depends on the phase and on whether the card manager reports a matching
 * card trait or effect. Refresh checks ShouldShowUI, which requires the in-battle game sequence
 * and a moon-phase card effect on the player, and only then calls Set; when the check fails,
 * Refresh changes nothing. Clear hides the content root, drops the tooltips and disables the
 * selectable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LunaCovenUI : MonoBehaviour {
	public void Refresh(SaveManager saveManager, PlayerManager playerManager, CardManager cardManager)
	{
		if (ShouldShowUI(saveManager, playerManager))
		{
			PlayerManager.MoonPhase currentMoonPhase = playerManager.CurrentMoonPhase;
			Set(cardManager, currentMoonPhase);
		}
	}

	public bool ShouldShowUI(SaveManager saveManager, PlayerManager playerManager)
	{
		if (saveManager.GetGameSequence() != SaveData.GameSequence.InBattle)
		{
			return false;
		}

		return playerManager.GetHasMoonPhaseCardEffect();
	}

	public virtual void Clear()
	{
		contentRoot.SetActive(false);
		tooltipProvider.ClearTooltips();
		if (selectableUI)
		{
			selectableUI.interactable = false;
		}
	}

	protected virtual void Set(CardManager cardManager, PlayerManager.MoonPhase phase)
	{
		if (selectableUI)
		{
			selectableUI.interactable = true;
		}

		RefreshTooltip(phase);

		// A null card manager counts as having neither a matching trait nor an effect, so the
		// plain icons are used.
		bool hasMoonPhaseTrait = cardManager != null && cardManager.HasCardTraitThatMatchesMoonPhase(phase);
		bool hasMoonPhaseEffectOnCard = cardManager != null && cardManager.HasCardEffectOnMoonPhase();

		string text;
		int imageIndex;

		// New moon uses icon 1, or 3 when a matching card trait or card effect exists; full moon
		// uses 2, or 4; any other phase gets an empty label and icon 0.
		switch (phase)
		{
			case PlayerManager.MoonPhase.New:
			{
				(text, imageIndex) = (moonshadeTextKey.Localize(), hasMoonPhaseTrait || hasMoonPhaseEffectOnCard ? 3 : 1);
				break;
			}
			case PlayerManager.MoonPhase.Full:
			{
				(text, imageIndex) = (moonlitTextKey.Localize(), hasMoonPhaseTrait || hasMoonPhaseEffectOnCard ? 4 : 2);
				break;
			}
			default:
			{
				(text, imageIndex) = (string.Empty, 0);
				break;
			}
		}

		label.SetTextSafe(text);
		iconSwapper?.SetSprite(imageIndex);
		// One effect root is active for New or Full, and both are off for any other phase.
		FullMoonVfxRoot.gameObject.SetActive(phase == PlayerManager.MoonPhase.Full);
		NewMoonVfxRoot.gameObject.SetActive(phase == PlayerManager.MoonPhase.New);
	}

	private void RefreshTooltip(PlayerManager.MoonPhase phase)
	{
		if (tooltipProvider)
		{
			string title = string.Empty;
			// A missing translation leaves the title or body empty instead of showing a raw key;
			// the title key is a format string that receives the phase's localized name.
			if (tooltipTitleKey.HasTranslation())
			{
				title = string.Format(tooltipTitleKey.Localize(), phase.LocalizedName());
			}

			string body = string.Empty;
			if (tooltipBodyKey.HasTranslation())
			{
				body = tooltipBodyKey.Localize();
			}

			SetTooltip(title, body);
		}
	}

	protected virtual void SetTooltip(string title, string body)
	{
		tooltipProvider.OrNull()?.SetTooltipLocalized(title, body);
	}

	[SerializeField]
	private TMP_Text label;
	[SerializeField]
	protected TooltipProviderComponent tooltipProvider;
	[SerializeField]
	private SpriteSwapper iconSwapper;
	[SerializeField]
	private GameObject content;
	[SerializeField]
	private Transform FullMoonVfxRoot;
	[SerializeField]
	private Transform NewMoonVfxRoot;

	[LocalizedTextKey]
	[Space(10)]
	[SerializeField]
	private string tooltipTitleKey;
	[LocalizedTextKey]
	[SerializeField]
	private string tooltipBodyKey;

	[LocalizedTextKey]
	[SerializeField]
	private string moonshadeTextKey;
	[LocalizedTextKey]
	[SerializeField]
	private string moonlitTextKey;

	/// <summary>
	/// Falls back to this component's own game object when no separate content object is assigned.
	/// </summary>
	private GameObject contentRoot => content.OrNull() ?? gameObject;
	/// <summary>
	/// Caches the Selectable found on the first access so later reads skip the GetComponent lookup.
	/// </summary>
	private Selectable selectableUI => _selectableUI ?? (_selectableUI = GetComponent<Selectable>());
	private Selectable _selectableUI;
}
