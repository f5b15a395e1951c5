using UnityEngine;

// Token: 0x020002E2 RID: 738
public sealed class PyreArmorUI : HudCountUI
{
	// Token: 0x06003156 RID: 12630 RVA: 0x000D69CA File Offset: 0x000D4BCA
	public void SetData(PyreArmorUI.Parameters parameters)
	{
		// Armor shows only with the relic; out of battle the count is reset to the baseline, in
		// battle it is left to battle updates.
		this.visibilityEnabled = parameters.hasArmorRelic;
		if (!parameters.isInBattle)
		{
			base.ChangeCount(parameters.baselineArmor);
		}
		this.RefreshVisibility();
	}

	// Token: 0x06003157 RID: 12631 RVA: 0x000D69F0 File Offset: 0x000D4BF0
	protected override void ShowCount(int count)
	{
		// The base call runs first so currentlyDisplayedCount is updated before the tooltip reads
		// it.
		base.ShowCount(count);
		this.RefreshVisibility();
		this.RefreshTooltip();
	}

	// Token: 0x06003158 RID: 12632 RVA: 0x000D6A05 File Offset: 0x000D4C05
	private void RefreshVisibility()
	{
		base.gameObject.SetActive(this.visibilityEnabled);
	}

	// Token: 0x06003159 RID: 12633 RVA: 0x000D6A18 File Offset: 0x000D4C18
	private void RefreshTooltip()
	{
		TooltipProviderComponent orNull = this.tooltipProvider.OrNull<TooltipProviderComponent>();
		if (orNull == null)
		{
			return;
		}
		// The body text uses the shown count for plural forms.
		orNull.SetTooltipLocalized(LocalizationExtensions.Localize(this.tooltipTitleKey, null), LocalizationUtil.LocalizeWithNumberPlural(this.tooltipBodyFormatKey, this.currentlyDisplayedCount), TooltipDesigner.TooltipDesignType.Default, false);
	}

	// Token: 0x04002244 RID: 8772
	[SerializeField]
	private TooltipProviderComponent tooltipProvider;

	// Token: 0x04002245 RID: 8773
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipTitleKey;

	// Token: 0x04002246 RID: 8774
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipBodyFormatKey;

	// Token: 0x04002247 RID: 8775
	private bool visibilityEnabled;

	// Token: 0x020006C9 RID: 1737
	public struct Parameters
	{
		// Token: 0x04003649 RID: 13897
		public bool hasArmorRelic;

		// Token: 0x0400364A RID: 13898
		public bool isInBattle;

		// Token: 0x0400364B RID: 13899
		public int baselineArmor;
	}
}
