/*
 * Builds rich-text card descriptions from status effect stacks. Each entry is wrapped in highlight
 * tags when its count differs from the base data, and entries are joined with localized separators
 * and periods. The two status methods share the same lookup flow: hidden effects are skipped,
 * relics may adjust the stack count, and duality marks the entry as changed. The final text is
 * then passed through FormatTextAsUpgrade and AppendCardTraitOrAbility.
 */
using System;
using System.Text;
using LansaLix;

public static class CardTextHelper
{
	public const string UpgradeTextHighlightTag = "upgradeHighlight";

	public const string TempUpgradeTextHighlightTag = "tempUpgradeHighlight";

	/// <summary>
	/// Turns highlight tags into bold tags. Example:
	/// "&lt;upgradeHighlight&gt;+2&lt;/upgradeHighlight&gt;" becomes "&lt;b&gt;+2&lt;/b&gt;". The
	/// second Replace still finds temp tags because the search is case-sensitive and
	/// "tempUpgradeHighlight" contains "UpgradeHighlight", not "upgradeHighlight".
	/// </summary>
	public static string ScrubUpgradeHighlights(string generatedText)
	{
		if (string.IsNullOrEmpty(generatedText))
		{
			return generatedText;
		}
		generatedText = generatedText.Replace("upgradeHighlight", "b");
		return generatedText.Replace("tempUpgradeHighlight", "b");
	}

	public static string RemoveBold(string generatedText)
	{
		if (string.IsNullOrEmpty(generatedText))
		{
			return generatedText;
		}
		generatedText = generatedText.Replace("<b>", "");
		return generatedText.Replace("</b>", "");
	}

	public static void SetStatusEffectsUpgradeText(CardState cardState, StringBuilder stringBuilder, StatusEffectStackData status, bool areTempModifiers, bool useUpgradeHighlightTextTags)
	{
		bool showStackCount = true;
		bool isHidden = false;
		// If no status data is found, showStackCount ends up false, so the name is shown without a
		// count.
		if (StatusEffectManager.Instance != null)
		{
			StatusEffectData statusEffectDataById = StatusEffectManager.Instance.GetStatusEffectDataById(status.statusId, true);
			showStackCount = (statusEffectDataById != null && statusEffectDataById.ShowStackCount());
			isHidden = (statusEffectDataById != null && statusEffectDataById.IsHidden());
		}
		if (isHidden)
		{
			return;
		}
		int stackCount = status.count;
		RelicManager relicManager = GameObjectUtil.OrNull<AllGameManagers>(AllGameManagers.Instance)?.GetRelicManager();
		// A relic-changed stack count overrides the caller's flags and forces the temporary
		// highlight style.
		if (relicManager != null)
		{
			stackCount = relicManager.GetStatusEffectStacksModifiedByRelics(status, null, null, true, false);
			if (stackCount != status.count)
			{
				areTempModifiers = true;
				useUpgradeHighlightTextTags = true;
			}
		}
		if (cardState.HasDualityStatusEffect() && StatusEffectDualityState.IsStatusEffectedByDuality(status.statusId, null))
		{
			areTempModifiers = true;
			useUpgradeHighlightTextTags = true;
		}
		string traitOrAbilityText = CardTextHelper.FormatTextAsUpgrade(StatusEffectManager.GetLocalizedName(status.statusId, stackCount, true, showStackCount, true), areTempModifiers, useUpgradeHighlightTextTags);
		CardTextHelper.AppendCardTraitOrAbility(stringBuilder, traitOrAbilityText);
	}

	/// <summary>
	/// didAddText stays false only when the effect is hidden; every other path appends text.
	/// </summary>
	public static void SetUnupgradedStatusEffectText(CardState cardState, StringBuilder stringBuilder, StatusEffectStackData statusEffectStackData, out bool didAddText, bool dualityAlreadyApplied = true)
	{
		bool showStackCount = true;
		bool isHidden = false;
		didAddText = false;
		if (StatusEffectManager.Instance != null)
		{
			StatusEffectData statusEffectDataById = StatusEffectManager.Instance.GetStatusEffectDataById(statusEffectStackData.statusId, true);
			showStackCount = (statusEffectDataById != null && statusEffectDataById.ShowStackCount());
			isHidden = (statusEffectDataById != null && statusEffectDataById.IsHidden());
		}
		if (isHidden)
		{
			return;
		}
		int stackCount = statusEffectStackData.count;
		bool valueChanged = false;
		RelicManager relicManager = GameObjectUtil.OrNull<AllGameManagers>(AllGameManagers.Instance)?.GetRelicManager();
		if (relicManager != null)
		{
			stackCount = relicManager.GetStatusEffectStacksModifiedByRelics(statusEffectStackData, null, null, true, false);
			if (stackCount != statusEffectStackData.count)
			{
				valueChanged = true;
			}
		}
		if (cardState.HasDualityStatusEffect() && StatusEffectDualityState.IsStatusEffectedByDuality(statusEffectStackData.statusId, null))
		{
			// When duality has not yet been applied to the count, it is doubled here, so 3 stacks
			// are shown as 6.
			if (!dualityAlreadyApplied)
			{
				stackCount *= 2;
			}
			valueChanged = true;
		}
		// A changed value is highlighted only when the count is shown; otherwise the plain name is
		// appended.
		if (valueChanged && showStackCount)
		{
			string traitOrAbilityText = CardTextHelper.FormatTextAsUpgrade(StatusEffectManager.GetLocalizedName(statusEffectStackData.statusId, stackCount, true, showStackCount, true), true, true);
			CardTextHelper.AppendCardTraitOrAbility(stringBuilder, traitOrAbilityText);
			didAddText = true;
			return;
		}
		CardTextHelper.AppendCardTraitOrAbility(stringBuilder, StatusEffectManager.GetLocalizedName(statusEffectStackData.statusId, stackCount, true, showStackCount, true));
		didAddText = true;
	}

	public static void AppendCardTraitOrAbility(StringBuilder stringBuilder, string traitOrAbilityText)
	{
		string str = string.Format("TextFormat_Period".Localize(null), traitOrAbilityText);
		// The separator goes in only between entries, so the first entry has no leading space.
		if (stringBuilder.Length > 0)
		{
			stringBuilder.Append("TextFormat_SpaceBetweenItems".Localize(null));
		}
		stringBuilder.Append(str);
	}

	/// <summary>
	/// Example: "Armor 2" with isTempModifier true becomes "&lt;tempUpgradeHighlight&gt;Armor
	/// 2&lt;/tempUpgradeHighlight&gt;".
	/// </summary>
	public static string FormatTextAsUpgrade(string text, bool isTempModifier = false, bool useUpgradeHighlightTextTags = true)
	{
		if (useUpgradeHighlightTextTags)
		{
			string highlightTag = isTempModifier ? "tempUpgradeHighlight" : "upgradeHighlight";
			return string.Format("<{0}>{1}</{0}>", highlightTag, text);
		}
		return text;
	}
}
