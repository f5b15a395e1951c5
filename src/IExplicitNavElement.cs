/*
 * UI element with explicit navigation: navigable check, target per direction, Navigation setter.
 */
using UnityEngine.UI;

public interface IExplicitNavElement
{
	bool CanBeNavigated();

	Selectable GetNavigationTarget(NavigationGroup.Direction direction);

	void SetNavigation(Navigation nav);
}
