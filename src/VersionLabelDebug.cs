/*
 * Exposes a VersionLabel set in the inspector; its client handlers are empty, so provider events
 * have no effect.
 */
using UnityEngine;

public sealed class VersionLabelDebug : MonoBehaviour, IClient
{
	[SerializeField] private VersionLabel versionLabel;
	public void NewProviderAvailable( IProvider newProvider )
	{
	}

	public void ProviderRemoved( IProvider removeProvider )
	{
	}

	public void NewProviderFullyInstalled( IProvider newProvider )
	{
	}

	public VersionLabel GetVersionLabel()
	{
		return versionLabel;
	}
}
