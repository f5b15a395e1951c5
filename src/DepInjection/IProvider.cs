/// <summary>
/// Marks an object that DepInjector hands to every IClient when it is added or removed.
/// </summary>
public interface IProvider
{
}
