/// <summary>
/// Base for data views, letting callers clear one without its type.
/// </summary>
public interface IDataViewBase
{
	void Clear();
}
