using TMPro;
using UnityEngine;

// Token: 0x020002E3 RID: 739
public sealed class PyreAttackUI : HudCountUI
{
	// Token: 0x0600315B RID: 12635 RVA: 0x000D6A91 File Offset: 0x000D4C91
	public void ChangeCount(int value, int numAttacks)
	{
		// The attack count must be stored before base.ChangeCount, which may call ShowCount with
		// it.
		this.cachedNumAttacks = numAttacks;
		base.ChangeCount(value);
	}

	// Token: 0x0600315C RID: 12636 RVA: 0x000D6AA4 File Offset: 0x000D4CA4
	protected override void ShowCount(int count)
	{
		if (this.cachedNumAttacks > 1)
		{
			// The multistrike branch skips base.ShowCount, so it keeps the displayed count itself.
			this.currentlyDisplayedCount = count;
			string text = string.Format(this.multistrikeTextKey.Localize(null), count.FormatNumber(), this.cachedNumAttacks.FormatNumber());
			this.countLabel.SetTextSafe(text, true);
			return;
		}
		base.ShowCount(count);
	}

	// Token: 0x04002249 RID: 8777
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string multistrikeTextKey;

	private int cachedNumAttacks = 1;
}
