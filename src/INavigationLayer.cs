/*
 * Navigation layer that can be toggled, gives a default selectable and remembers previous
 * selection.
 */
using LansaLix;

public interface INavigationLayer
{
	void SetLayerNavigatable(bool navigatable);

	IGameUIComponent GetDefaultGameUISelectable();

	IGameUIComponent PreviouslySelectedUI { get; set; }
}
