// Stand-in for the Malee reorderable-list plug-in's ReorderableArray<T>: a serializable list.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Malee
{
    [Serializable]
    public class ReorderableArray<T> : IList<T>, IReadOnlyList<T>
    {
        [SerializeField]
        protected List<T> array = new List<T>();

        public T this[int index]
        {
            get => array[index];
            set => array[index] = value;
        }

        public int Length => array.Count;

        public int Count => array.Count;

        public bool IsReadOnly => false;

        public void Add(T item) => array.Add(item);

        public void Insert(int index, T item) => array.Insert(index, item);

        public bool Remove(T item) => array.Remove(item);

        public void RemoveAt(int index) => array.RemoveAt(index);

        public void Clear() => array.Clear();

        public bool Contains(T item) => array.Contains(item);

        public int IndexOf(T item) => array.IndexOf(item);

        public void CopyTo(T[] target, int arrayIndex) => array.CopyTo(target, arrayIndex);

        public IEnumerator<T> GetEnumerator() => array.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => array.GetEnumerator();
    }
}
