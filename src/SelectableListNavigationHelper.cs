/*
 * Turns ScrollUp or ScrollDown input on a direct child of this object into a jump of
 * elementsPerPage siblings. It selects the farthest selectable child within that jump; any other
 * input or source returns false and changes nothing.
 */
using LansaLix;
using UnityEngine;

// Token: 0x02000351 RID: 849
public class SelectableListNavigationHelper : MonoBehaviour
{
	public bool ApplyScreenInput(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		Transform triggeredTransform = (triggeredUI != null) ? triggeredUI.component?.transform : null;
		if (triggeredTransform != null && triggeredTransform.parent == base.transform)
		{
			switch (triggeredMappingID)
			{
			case InputManager.Controls.ScrollUp:
				return this.TryJumpSelection(triggeredTransform, -this.elementsPerPage);
			case InputManager.Controls.ScrollDown:
				return this.TryJumpSelection(triggeredTransform, this.elementsPerPage);
			}
		}
		return false;
	}

	private bool TryJumpSelection(Transform child, int jump)
	{
		int siblingIndex = child.GetSiblingIndex();
		int targetIndex = siblingIndex + jump;
		// Scans from the target back toward the current child, so the farthest selectable sibling
		// wins: index 2 with jump 5 tries 7, 6, 5, 4, 3. A jump of zero selects nothing.
		if (targetIndex > siblingIndex)
		{
			for (int i = targetIndex; i > siblingIndex; i--)
			{
				if (this.TrySelectChild(i))
				{
					return true;
				}
			}
		}
		else if (targetIndex < siblingIndex)
		{
			for (int j = targetIndex; j < siblingIndex; j++)
			{
				if (this.TrySelectChild(j))
				{
					return true;
				}
			}
		}
		return false;
	}

	private bool TrySelectChild(int index)
	{
		// Indices past either end are skipped, so a jump beyond the list still lands on the last
		// reachable selectable child.
		if (CoreUtil.INRANGE(index, 0, base.transform.childCount - 1))
		{
			IGameUIComponent component = base.transform.GetChild(index).GetComponent<IGameUIComponent>();
			if (component != null && component.CanBeSelected())
			{
				InputManager.Inst.SelectGameUIComponent(component, true, false);
				return true;
			}
		}
		return false;
	}

	// Token: 0x04002374 RID: 9076
	[SerializeField]
	private int elementsPerPage;
}
