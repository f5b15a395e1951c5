/*
 * Applies the stored dimension set that matches the current language, once at start and again
 * after each language change.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;

public class ResizeByLanguage : TransformResizer
{
	protected virtual void Start()
	{
		Refresh();
		CoreSignals.LanguageChanged.AddListener(Refresh);
	}

	protected virtual void OnDestroy()
	{
		CoreSignals.LanguageChanged.RemoveListener(Refresh);
	}

	[ContextMenu("Refresh")]
	public void Refresh()
	{
		var langCode = I2.Loc.LocalizationManager.CurrentLanguageCode.ToLowerInvariant();
		foreach (var dimension in storedDimensions)
		{
			// This is a case-insensitive prefix match, so "pt-br" picks a set named "pt". The
			// first match wins; otherwise DEFAULT applies.
			if (langCode.StartsWith(dimension.name.ToLowerInvariant()))
			{
				ApplyDimensions(dimension, 0f, Ease.Unset, 0f);
				return;
			}
		}

		ApplyDimensions(DEFAULT, 0f, Ease.Unset, 0f);
	}
}
