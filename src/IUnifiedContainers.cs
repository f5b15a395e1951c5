/*
 * Presents a list of IUnifiedContainer wrappers as an IList of the interface they hold. The
 * delegate is called on every operation, so the view always works on whatever list it currently
 * returns. Writes wrap each item in a new TContainer. Reads unwrap Result, giving null for a null
 * container.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.IUnified;

public class IUnifiedContainers<TContainer, TInterface> : IList<TInterface> where TContainer : IUnifiedContainer<TInterface>, new() where TInterface : class
{
    public IUnifiedContainers(Func<IList<TContainer>> getList)
    {
        _getList = getList;
    }
    
    public int Count => _getList().Count;
    public bool IsReadOnly => _getList().IsReadOnly;
    
    public IEnumerator<TInterface> GetEnumerator()
    {
        return _getList().Select(c => c?.Result).GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Add(TInterface item)
    {
        var list = _getList();
        var newSerializer = new TContainer();
        newSerializer.Result = item;
        list.Add(newSerializer);
    }
    public void Clear()
    {
        _getList().Clear();
    }
    public bool Contains(TInterface item)
    {
        return IndexOf(_getList(), item) >= 0;
    }
    public void CopyTo(TInterface[] array, int arrayIndex)
    {
        // Array.Copy throws if the array has fewer than arrayIndex plus Count slots.
        var list = _getList().Select(c => c?.Result).ToList();
        Array.Copy(list.ToArray(), 0, array, arrayIndex, list.Count);
    }
    public bool Remove(TInterface item)
    {
        var list = _getList();
        var index = IndexOf(list, item);
        // A negative index means no container matched, and the list is left unchanged.
        if (index < 0)
        {
            return false;
        }
        list.RemoveAt(index);
        return true;
    }
    public int IndexOf(TInterface item)
    {
        return IndexOf(_getList(), item);
    }
    public void Insert(int index, TInterface item)
    {
        var list = _getList();
        var newSerializer = new TContainer();
        newSerializer.Result = item;
        list.Insert(index, newSerializer);
    }
    public void RemoveAt(int index)
    {
        _getList().RemoveAt(index);
    }
    public TInterface this[int index]
    {
        get => _getList()[index]?.Result;
        // Replaces the container at index with a new one, rather than changing the old container's
        // Result.
        set
        {
            var list = _getList();
            var newSerializer = new TContainer();
            newSerializer.Result = value;
            list[index] = newSerializer;
        }
    }

    private readonly Func<IList<TContainer>> _getList;

    /// <summary>
    /// Matching uses reference equality on Result. A null item matches the first container that is
    /// null or holds a null Result.
    /// </summary>
    private static int IndexOf(IList<TContainer> list, TInterface item)
    {
        return list.FirstIndexWhere(c =>
           item != null ? c != null && c.Result == item
           : c == null || c.Result == null
        );
    }
}
