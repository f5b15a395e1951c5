/// <summary>
/// Data with a key that names it in asset loading and logs.
/// </summary>
public interface IAssetKey
{
    string GetAssetKey();
}
