/*
 * Keeps a compendium section's current page index and shows it as a localized page-of-count label.
 * Subclasses supply PageCount and extend RefreshPage, which runs on open, on a page change and on
 * a language change.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public abstract class PaginatedCompendiumSection : CompendiumSection
{
	[SerializeField, AssertNotNull]
	protected TextMeshProUGUI pageCountLabel;
	[SerializeField, LocalizedTextKey(false)]
	protected string pageCountKey = string.Empty;
	
	public Signal PageCountChangedSignal { get; } = new Signal();

	protected int currentPageIndex;
	
	protected virtual int PageCount => 1;

	public override void Open(bool openedFromGameplay)
	{
		base.Open(openedFromGameplay);
		
		this.currentPageIndex = GetInitialPage();
		RefreshPage();
	}

	protected virtual int GetInitialPage()
	{
		return 0;
	}

	public override bool CanTurnPage(PageTurnZone.TurnDir dir)
	{
		// Allowed only when the target page lies in 0..PageCount-1.
		return CoreUtil.INRANGE(currentPageIndex + (int)dir, 0, PageCount - 1);
	}

	public override void TurnPage(int dir)
	{
		int newIndex = Mathf.Clamp(currentPageIndex + dir, 0, PageCount - 1);
		SetPage(newIndex);
	}

	protected override void OnLanguageChanged()
	{
		base.OnLanguageChanged();
		RefreshPage();
	}

	protected void SetPage(int newPage)
	{
		// Setting the current page does nothing: no sound and no refresh.
		if (newPage != currentPageIndex)
		{
			this.currentPageIndex = newPage;
			if (soundManager != null)
			{
				soundManager.PlaySfx("UI_Logbook_PageTurn");
			}
			RefreshPage();
		}
	}

	protected virtual void RefreshPage()
	{
		RefreshPagination();
		
	}

	private void RefreshPagination()
	{
		// Shown 1-based, so index 0 of 3 pages reads 1 and 3.
		int displayedPageIndex = PageCount == 0 ? 0 : currentPageIndex + 1;
		TextMeshProHelper.SetTextSafe(pageCountLabel, string.Format(pageCountKey.Localize(), displayedPageIndex,
			PageCount));
	}
}
