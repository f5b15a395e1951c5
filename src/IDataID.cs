/// <summary>
/// Anything that exposes a string identifier through its GetID method.
/// </summary>
public interface IDataID
{
	string GetID();
}
