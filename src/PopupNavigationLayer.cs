/*
 * Sends the layer signals with this layer whenever it is enabled or disabled.
 */
using LansaLix;

public sealed class PopupNavigationLayer
	: BaseNavigationLayer
{
	private void OnEnable()
	{
		LayerEnabledSignal.Dispatch(this);
	}

	private void OnDisable()
	{
		LayerDisabledSignal.Dispatch(this);
	}
}
