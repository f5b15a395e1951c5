/// <summary>
/// File-loadable grantable data that can also set its ID from its data.
/// </summary>
public interface IGrantableDataFromFileLoadable : IFromFileLoadable
{
	void SetIdFromData();
}
