/// <summary>
/// Self-referencing generic: T must implement IHasWeakRef&lt;T&gt;, handing out weak references to
/// itself.
/// </summary>
public interface IHasWeakRef<T> where T : IHasWeakRef<T>
{
	WeakRef<T> GetWeakReference();
}
