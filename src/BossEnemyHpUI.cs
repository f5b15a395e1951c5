using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controller for the UI component that shows the hp count for a portrait so it can be overlayed on the background that is used in combat.
/// </summary>
public class BossEnemyHpUI : MonoBehaviour, IGameUISubComponent
{
	[SerializeField] private TMP_Text countLabel = null;
	[SerializeField] private Image fill = null;
	[SerializeField] private Image glow = null;
	[SerializeField] private bool showTotal = false;

	private int hpCount = 0;
	private int hpTotal = 0;

	// invoked by a unity event
	public void SetHP(int setHP, int totalHP) {
		hpCount = setHP;
		hpTotal = totalHP;

		Refresh();
	}

	/// <summary>
	/// Reads the max from the character on every change, so a changed max HP is picked up with the
	/// new value.
	/// </summary>
	public void HandleHPChanged(CharacterState character, int newHp) {
		SetHP(newHp, character.GetMaxHP());
	}

	public void SetHovered(bool hovering) {
		showTotal = hovering;
		Refresh();
	}
	

	// Updates the UI to reflect the current and total hp
	protected void Refresh() {
		// Clamps to the total so overheal never shows above max or fills past 1. Example: 12 of 10
		// shows "10" and a full bar.
		int adjHP = Mathf.Min(hpCount, hpTotal);
		
		if (showTotal)
		{
			countLabel.SetTextSafe("{0}/{1}", adjHP, hpTotal);
		}
		else
		{
			countLabel.SetTextSafe("{0}", adjHP);
		}

		// Skips the fill when the total is zero to avoid dividing by zero; the bar keeps its last
		// amount.
		if (fill && hpTotal > 0)
		{
			fill.fillAmount = adjHP / ((float)hpTotal);
		}

		// Also true when both values are zero.
		glow?.gameObject.SetActive(adjHP >= hpTotal); // set the glow if hp has reached cap
	}
}
