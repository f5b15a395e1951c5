using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A list of WeakRefs. Objects destroyed since they were added stay in it as cleared entries;
/// CopyTo and Contains pass over them.
/// </summary>
public sealed class WeakRefList<T> : IEnumerable<WeakRef<T>> where T : IHasWeakRef<T>
{
    private readonly List<WeakRef<T>> _list = new List<WeakRef<T>>();

    public int Count => _list.Count;

    public void AddRange(IEnumerable<WeakRef<T>> items)
    {
        _list.AddRange(items);
    }

    public void Clear()
    {
        _list.Clear();
    }

    public bool Contains(T item)
    {
        if (item == null)
            return false;
        foreach (WeakRef<T> weakRef in _list)
        {
            if (weakRef != null && weakRef.IsAlive() && weakRef.Ref.Equals(item))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces the contents of target with the objects still alive, in order.
    /// </summary>
    public void CopyTo(List<T> target)
    {
        target.Clear();
        foreach (WeakRef<T> weakRef in _list)
        {
            if (weakRef != null && weakRef.IsAlive())
                target.Add(weakRef.Ref);
        }
    }

    /// <summary>
    /// Replaces the contents of this list with source's objects, in order.
    /// </summary>
    public void CopyFrom(List<T> source)
    {
        _list.Clear();
        foreach (T item in source)
            _list.Add(item);
    }

    public List<WeakRef<T>>.Enumerator GetEnumerator()
    {
        return _list.GetEnumerator();
    }

    IEnumerator<WeakRef<T>> IEnumerable<WeakRef<T>>.GetEnumerator()
    {
        return _list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return _list.GetEnumerator();
    }
}
