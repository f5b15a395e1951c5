/// <summary>
/// Listener told when a provider is available, removed or fully installed.
/// </summary>
public interface IClient
{
	void NewProviderAvailable(IProvider newProvider);

	void ProviderRemoved(IProvider removeProvider);

	void NewProviderFullyInstalled(IProvider newProvider);
}
