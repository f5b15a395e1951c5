/// <summary>
/// Data view that fills itself from one item and its index.
/// </summary>
public interface IDataView<T> : IDataViewBase
{
	void Set(T data, int index);
}
