/// <summary>
/// Data view filled from an item, a helper of type U, and index.
/// </summary>
public interface IDataView<T, U> : IDataViewBase
{
	void Set(T data, U helper, int index);
}
