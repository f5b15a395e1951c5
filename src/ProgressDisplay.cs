/*
 * Shows one indicator per step, with only the step at current flagged.
 */
using System.Collections.Generic;
using UnityEngine;

public class ProgressDisplay : MonoBehaviour
{
	public void Set(int current, int total)
	{
		// With zero or one step there is nothing to show, so it hides.
		if (total <= 1)
		{
			Clear();
			return;
		}
		this.gameObject.SetActive(true);
		List<bool> list = new List<bool>(total);
		for (int i = 0; i < total; i++)
		{
			list.Add(i == current);
		}
		this.transform.PopulateViewList<bool, SpriteSwapper>(list, true);
	}

	public void Clear()
	{
		this.gameObject.SetActive(false);
	}
}
