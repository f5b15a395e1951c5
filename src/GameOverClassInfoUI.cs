/*
 * Fills the game-over class panel with the class's large icon, the chosen champion's portrait and
 * its title. It passes the level meter work on to ClassLevelMeterUI, and it also exposes that
 * meter for direct access.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GameOverClassInfoUI : MonoBehaviour
{
	public void Set(ClassData classData, SaveManager saveManager, int championIndex)
	{
		this.classIcon.sprite = classData.GetIconLarge();
		this.championIcon.sprite = classData.GetChampionPortrait(championIndex);
		TextMeshProHelper.SetLocKey(this.classNameLabel, (classData != null) ? classData.GetTitleKey() : string.Empty);
		// The meter reads level, XP and unlock state from the save manager.
		this.classLevelMeterUI.Set(classData, saveManager);
	}

	public void ShowXp(int level, int xp, bool isUnlocked, BalanceData balanceData)
	{
		// This shows explicit level and XP values, bypassing the save lookup that Set does.
		this.classLevelMeterUI.ShowXp(level, xp, isUnlocked, balanceData);
	}

	public ClassLevelMeterUI GetClassLevelMeterUI()
	{
		return this.classLevelMeterUI;
	}

	[SerializeField]
	private Image championIcon;

	[SerializeField]
	private Image classIcon;

	[SerializeField]
	private TextMeshProUGUI classNameLabel;

	[SerializeField]
	private ClassLevelMeterUI classLevelMeterUI;
}
