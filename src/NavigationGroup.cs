using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Chains its navigable children along one axis and can nest inside another group as a single
/// element.
/// </summary>
public class NavigationGroup : MonoBehaviour, IExplicitNavElement
{
	public enum Direction
	{
		Up,
		Down,
		Left,
		Right
	}

	[SerializeField]
	private RectTransform.Axis axis;
	[SerializeField]
	private bool wrap;
	[SerializeField]
	private List<GameObject> overrideNavChildren;
	[SerializeField]
	private GameObject overridePriorityTarget;

	private List<IExplicitNavElement> navChildren;
	private Navigation navigation;
	
	public bool CanBeNavigated()
	{
		return isActiveAndEnabled && !GetNavigatableChildren().IsNullOrEmpty();
	}

	public virtual void RefreshNavigation()
	{
		SetNavigation(new Navigation { mode = Navigation.Mode.Explicit});
	}

	public void SetNavigation(Navigation nav)
	{
		navigation = nav;
		SetNavigationOfChildren();
	}

	public Selectable GetNavigationTarget(Direction moveDirection)
	{
		IExplicitNavElement element = null;
		if (overridePriorityTarget && overridePriorityTarget.gameObject.activeSelf)
		{
			element = overridePriorityTarget.GetComponent<IExplicitNavElement>();
		}
		
		// An active override target comes first, then any subclass priority target, then the edge
		// child nearest the direction of entry.
		element ??= GetPriorityNavigationTarget();
		
		if (element == null)
		{
			// Entering while moving left or up lands on the last child; any other direction lands
			// on the first.
			if (axis == RectTransform.Axis.Horizontal && moveDirection == Direction.Left
				|| axis == RectTransform.Axis.Vertical && moveDirection == Direction.Up)
			{
				var elements = GetNavigatableChildren();
				element = elements?.LastOrDefault();
			}
			else
			{
				var elements = GetNavigatableChildren();
				element = elements?.FirstOrDefault();
			}
		}

		return element?.GetNavigationTarget(moveDirection);
	}

	/// <summary>
	/// Call to reset children, generally if something needs to create new buttons after
	/// initialization, ResetNavChildren needs to be called on the newly added navigation groups.
	/// This does not cause navigation to be recalculated automatically; either RefreshNavigation
	/// or SetNavigation needs to also be called from the tree root.
	/// </summary>
	/// <param name="recursively">If true, the children nav groups will also be reset.</param>
	public void ResetNavChildren(bool recursively = false)
	{
		navChildren = null;
		if (recursively)
		{
			foreach (var navGroup in GetComponentsInChildren<NavigationGroup>(true))
			{
				navGroup.ResetNavChildren();
			}
		}
	}

	protected virtual IExplicitNavElement GetPriorityNavigationTarget()
	{
		return null;
	}

	/// <summary>
	/// The child list is cached on first call, so children added later are ignored until
	/// ResetNavChildren runs; the filter for inactive children runs on every call.
	/// </summary>
	protected virtual IEnumerable<IExplicitNavElement> GetNavigatableChildren()
	{
		if (navChildren == null)
		{
			if (!overrideNavChildren.IsNullOrEmpty())
			{
				// Override entries without an IExplicitNavElement become null and are filtered out
				// below.
				navChildren = overrideNavChildren.Select(c => c.GetComponent<IExplicitNavElement>()).ToList();
			}
			else
			{
				navChildren = new List<IExplicitNavElement>();
				FindNavChildren(transform, navChildren);
			}
		}
		return navChildren.Where(e => e != null && e.CanBeNavigated());
	}

	protected virtual void SetNavigationOfChildren()
	{
		var children = GetNavigatableChildren().ToList();
		for (int c = 0; c < children.Count; c++)
		{
			// Each child starts from this group's navigation, so links not set along the axis
			// point to this group's outside neighbours.
			var newNav = navigation;
			if (c > 0)
			{
				SetPrevElement(ref newNav, children[c - 1]);
			}
			else if (wrap)
			{
				// With wrap on, the first child links back to the last child and the last child to
				// the first.
				SetPrevElement(ref newNav, children.Last());
			}

			if (c < children.Count - 1)
			{
				SetNextElement(ref newNav, children[c + 1]);
			}
			else if (wrap)
			{
				SetNextElement(ref newNav, children.First());
			}

			children[c].SetNavigation(newNav);
		}
	}

	private void SetPrevElement(ref Navigation nav, IExplicitNavElement element)
	{
		if (axis == RectTransform.Axis.Horizontal)
		{
			nav.selectOnLeft = element.GetNavigationTarget(Direction.Left);
		}
		else
		{
			nav.selectOnUp = element.GetNavigationTarget(Direction.Up);
		}
	}

	private void SetNextElement(ref Navigation nav, IExplicitNavElement element)
	{
		if (axis == RectTransform.Axis.Horizontal)
		{
			nav.selectOnRight = element.GetNavigationTarget(Direction.Right);
		}
		else
		{
			nav.selectOnDown = element.GetNavigationTarget(Direction.Down);
		}
	}

	private void FindNavChildren(Transform root, List<IExplicitNavElement> foundElements)
	{
		foreach (Transform child in root)
		{
			var element = child.GetComponent<IExplicitNavElement>();
			if (element != null)
			{
				foundElements.Add(element);
			}
			else
			{
				FindNavChildren(child, foundElements);
			}
		}
	}

	private string PrintNav(Navigation nav)
	{
		return $"{nav.mode}: ^{nav.selectOnUp} >{nav.selectOnRight} v{nav.selectOnDown} <{nav.selectOnLeft}";
	}

	public IGameUIComponent GetNextUI(IGameUIComponent ui)
	{
		if (ui is IExplicitNavElement explicitUi)
		{
			var children = GetNavigatableChildren();
			// The last child has no next element, so it is never matched.
			for (int c = 0; c < children.Count() - 1; c++)
			{
				if (ElementContainsTarget(children.ElementAt(c), explicitUi))
				{
					return children.ElementAt(c + 1).GetNavigationTarget(GetNextDirection()) as IGameUIComponent;
				}
			}
		}
		return null;
	}

	private static bool ElementContainsTarget(IExplicitNavElement element, IExplicitNavElement target)
	{
		if (element == target)
		{
			return true;
		}
		if (element is NavigationGroup group)
		{
			// This reads the cached child list directly, so it does not filter out inactive
			// children.
			foreach (IExplicitNavElement child in group.navChildren)
			{
				if (ElementContainsTarget(child, target))
				{
					return true;
				}
			}
		}
		return false;
	}

	private Direction GetNextDirection()
	{
		// The step direction is across the group's own axis.
		if (axis != RectTransform.Axis.Horizontal)
		{
			return Direction.Right;
		}
		return Direction.Down;
	}

	/// <summary>
	/// Applies the nav targets external to child navigation, using the provided Selectables for each element index in the order returned by every navigable child of this navigation group.
	/// Will iterate through child groups and apply the relevant nav targets for them as well.
	/// Do not continuously apply this each time you set navigation; it is for external. It is best to call OnNavigationTargetsApplied on your navigator as well to reset your context to also override your nav selectables.
	/// If any nav target of an element is null, this group's nav target will be used.
	/// </summary>
	public void ApplyExternalNavTargets(IReadOnlyList<Selectable> upNavTargets, IReadOnlyList<Selectable> downNavTargets,
		IReadOnlyList<Selectable> leftNavTargets, IReadOnlyList<Selectable> rightNavTargets)
	{
		var children = GetNavigatableChildren().ToList();
		for (var index = 0; index < children.Count; ++index)
		{
			var externalNav = new Navigation
			{
				selectOnUp = upNavTargets != null ? upNavTargets.GetValueInRange(index) : null,
				selectOnDown = downNavTargets != null ? downNavTargets.GetValueInRange(index) : null,
				selectOnLeft = leftNavTargets != null ? leftNavTargets.GetValueInRange(index) : null,
				selectOnRight = rightNavTargets != null ? rightNavTargets.GetValueInRange(index) : null
			};
			ApplyExternalNavTargets(children[index], externalNav);
		}
	}

	private static void ApplyExternalNavTargets(IExplicitNavElement element, Navigation externalNav)
	{
		if (element is NavigationGroup group)
		{
			foreach (var child in group.GetNavigatableChildren())
			{
				ApplyExternalNavTargets(child, externalNav);
			}
		}
		else if (element is Selectable selectable)
		{
			var newNav = selectable.navigation;
			// Links that are already set are kept; only empty ones take the external target.
			newNav.selectOnUp = newNav.selectOnUp ?? externalNav.selectOnUp;
			newNav.selectOnDown = newNav.selectOnDown ?? externalNav.selectOnDown;
			newNav.selectOnLeft = newNav.selectOnLeft ?? externalNav.selectOnLeft;
			newNav.selectOnRight = newNav.selectOnRight ?? externalNav.selectOnRight;
			selectable.navigation = newNav;
		}
	}
}
