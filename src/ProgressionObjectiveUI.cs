/*
 * Shows one progression objective as an optional title, an optional description, and a numeric
 * progress label with a fill bar. The Set overloads take story data, unlockable items, raw unlock
 * criteria or mastery criteria. Each sets the title and description first. Progress then comes
 * either from the save manager's criteria progress or from counts passed in directly.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ProgressionObjectiveUI : MonoBehaviour
{
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string numericKey = string.Empty;

	[SerializeField, AssertNotNull]
	private GameObject titleRoot;

	[SerializeField, AssertNotNull]
	private TextMeshProUGUI titleLabel;

	[SerializeField, AssertNotNull]
	private GameObject descriptionRoot;

	[SerializeField, AssertNotNull]
	private TextMeshProUGUI descriptionLabel;
	
	[SerializeField, AssertNotNull]
	private GameObject progressBarContainer;
	
	[SerializeField, AssertNotNull]
	private Image progressFill;

	[SerializeField, AssertNotNull]
	private TextMeshProUGUI numericLabel;

	private static void InnerSetLabel(GameObject root, TextMeshProUGUI label, string text)
	{
		label.SetTextSafe(text, true);
		// An empty or null string hides the whole row, so objectives without a title or
		// description collapse.
		root.SetActive(!string.IsNullOrEmpty(text));
	}
	
	private void SetTitle(string text)
	{
		InnerSetLabel(titleRoot, titleLabel, text);
	}

	private void SetDescription(string text)
	{
		InnerSetLabel(descriptionRoot, descriptionLabel, text);
	}

	public void Set(StoryProgressionData storyProgressionData, SaveManager saveManager)
	{
		SetTitle(storyProgressionData.GetNameKey().Localize());
		SetDescription(storyProgressionData.GetDescriptionKey().Localize());
		InnerSetProgress(storyProgressionData.GetProgressionCondition(), saveManager);
	}

	public void Set(IHasUnlockCriteria unlockable, SaveManager saveManager)
	{
		// The criteria overload leaves the title blank. It is then replaced by the character name
		// or class title when the unlockable is one of those types; other types keep an empty,
		// hidden title.
		Set(unlockable.GetUnlockCriteria(), saveManager);
		if (unlockable is CharacterData characterData)
		{
			SetTitle(characterData.GetName());
			return;
		}
		if (unlockable is ClassData classData)
		{
			SetTitle(classData.GetTitle());
		}
	}
	
	public void Set(UnlockCriteria unlockCriteria, SaveManager saveManager)
	{
		SetTitle(string.Empty);
		SetDescription(unlockCriteria.GetDescriptionKey().Localize(unlockCriteria));
		InnerSetProgress(unlockCriteria, saveManager);
	}
	
	public void Set(IUnlockedMasteryCriteria unlockMasteryCriteria, SaveManager saveManager)
	{
		SetTitle(string.Empty);
		SetDescription(unlockMasteryCriteria.GetUnlockInstructions());
		SetNumericValue(unlockMasteryCriteria.GetCurrentCount(), unlockMasteryCriteria.GetTargetUnlockCount());
	}

	private void InnerSetProgress(UnlockCriteria unlockCriteria, SaveManager saveManager)
	{
		if (saveManager.TryGetUnlockCriteriaProgress(unlockCriteria, out var currentProgress, out var requiredProgress))
		{
			SetNumericValue(currentProgress, requiredProgress);
			return;
		}

		// When no tracked progress exists, both the number and the bar are hidden.
		numericLabel.gameObject.SetActive(false);
		progressBarContainer.SetActive(false);
	}
	
	public void SetNumericValue(int currVal, int maxVal)
	{
		// A zero maximum counts as complete; 3 of 4 gives 0.75, and 5 of 4 clamps to 1.
		float progressPct = ((maxVal != 0) ? (currVal / (float)maxVal) : 1f);
		progressPct = Mathf.Clamp01(progressPct);
		SetNumericValueAndFillAmount(currVal, maxVal, progressPct);
	}

	public void SetNumericValueAndFillAmount(int currVal, int maxVal, float progressPct)
	{
		numericLabel.gameObject.SetActive(true);
		// The current value is capped at the maximum for display, so 5 of 4 reads as 4 of 4 in the
		// two-argument localized format.
		numericLabel.SetTextSafe(string.Format(numericKey.Localize(), Mathf.Min(currVal, maxVal), maxVal), false);
		// The bar appears only for targets above 1; single-step objectives show just the number.
		progressBarContainer.SetActive(maxVal > 1);
		progressFill.fillAmount = progressPct;
	}

	public void ResetAnimation()
	{
		base.transform.SetScale(0f, .5f);
	}
}
