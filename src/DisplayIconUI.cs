/*
 * Renders one status-effect icon from an IconDisplayData: the icon sprite, a tinted background,
 * optional count text and a tooltip, plus flags that callers read back. Set shows the object and
 * overwrites all of these, while Clear only hides it, so a hidden view keeps its last data until
 * the next Set. The other public methods change the background variant, the particle effects or
 * the tooltips after Set, without touching the flags set from the data.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class DisplayIconUI : MonoBehaviour, IDataView<StatusEffectsDisplayData.IconDisplayData>
{
	[SerializeField] private Image iconImage;
	[SerializeField] private Image bgImage;
	[SerializeField] private TextMeshProUGUI iconText;
	[SerializeField] private ParticleSystem triggerVFX;
	[SerializeField] private ParticleSystem persistentVFX;
	[SerializeField] private SpriteSwapper bgSpriteSwapper;
	[SerializeField] private TooltipProviderComponent tooltipProvider;

	public bool CanBeSilenced { get; private set; }
	public bool IsStateModifier { get; private set; }

	public Image IconImage => iconImage;

	public void Set(StatusEffectsDisplayData.IconDisplayData data, int index = 0)
	{
		// If the accessibility palette gives a colour other than defaultColor, the fallback sprite
		// is drawn tinted with that colour. Otherwise bgSprite is drawn with Color.white, so a
		// palette colour equal to defaultColor leaves the background untinted.
		var color = data.accessibilityColors.GetColor(data.colorType);
		var backgroundSprite = data.bgSprite;

		if (color != data.defaultColor)
		{
			backgroundSprite = data.fallbackSprite;
		}
		else
		{
			color = Color.white;
		}

		gameObject.SetActive(true);

		SetIconSprite(data.iconSprite);
		SetBgSprite(backgroundSprite, color);

		if (data.showCount)
		{
			SetIconText(data.count.ToString());
		}
		else
		{
			SetIconText(string.Empty);
		}

		CanBeSilenced = !data.cannotBeSilenced;
		IsStateModifier = data.isStateModifier;

		// Clears before adding, so a reused icon keeps no tooltip from earlier data.
		if (tooltipProvider)
		{
			tooltipProvider.ClearTooltips();
			tooltipProvider.AddTooltip(data.tooltipContent);
		}
	}
	
	/// <summary>
	/// Replaces the single tooltip from Set with one tooltip per list entry, in list order.
	/// dataList must be non-null whenever a tooltipProvider is assigned.
	/// </summary>
	public void SetTooltipOverride(List<StatusEffectsDisplayData.IconDisplayData> dataList)
	{
		if (tooltipProvider)
		{
			tooltipProvider.ClearTooltips();

			foreach (var iconDisplayData in dataList)
			{
				tooltipProvider.AddTooltip(iconDisplayData.tooltipContent);
			}
		}
	}

	public void Clear()
	{
		gameObject.SetActive(false);
	}

	public void PlayTriggerVFX()
	{
		triggerVFX.OrNull()?.Play();
	}

	/// <summary>
	/// A null sprite leaves the previously assigned icon in place rather than blanking it.
	/// </summary>
	private void SetIconSprite(Sprite sprite)
	{
		if (sprite != null && iconImage != null)
		{
			iconImage.sprite = sprite;
		}
	}

	public void SetAlternateBackground(int backgroundIdx)
	{
		if (bgSpriteSwapper)
		{
			bgSpriteSwapper.SetSprite(backgroundIdx);
		}
	}

	public void SetAlternateBackground(bool alternative)
	{
		if (bgSpriteSwapper)
		{
			bgSpriteSwapper.SetAlternativeSprite(alternative);
		}
	}

	public void SetVfxEnabled(bool enabled)
	{
		if (triggerVFX != null && triggerVFX.gameObject != null)
		{
			triggerVFX.gameObject.SetActive(enabled);
		}

		if (persistentVFX != null && persistentVFX.gameObject != null)
		{
			persistentVFX.gameObject.SetActive(enabled);
		}
	}

	/// <summary>
	/// The colour is applied only together with a sprite, so a null sprite also keeps the old tint.
	/// </summary>
	private void SetBgSprite(Sprite sprite, Color albedo)
	{
		if (sprite != null && bgImage != null)
		{
			bgImage.sprite = sprite;
			bgImage.color = albedo;
		}
	}

	private void SetIconText(string value)
	{
		if (iconText)
		{
			TextMeshProHelper.SetTextSafe(iconText, value, true);
		}
	}
}
