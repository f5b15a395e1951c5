using System;
using System.Collections.Generic;

namespace LansaLix
{
    /// <summary>
    /// A pool of objects made by a factory. It starts with minCount of them and makes growSize
    /// more whenever one is asked for and none is free; with a growSize of 0 it hands out null
    /// instead. ToList gives the objects handed out and not yet released.
    /// </summary>
    public class ObjectPool<T> where T : class
    {
        private readonly Func<T> _factory;
        private readonly uint _growSize;
        private readonly uint _maxSize;
        private readonly List<T> _available = new List<T>();
        private readonly List<T> _inUse = new List<T>();

        public ObjectPool(Func<T> factory, uint minCount, uint growSize = 0u) : this(factory, minCount, growSize, 0u)
        {
        }

        /// <param name="maxSize">0 for no limit.</param>
        protected ObjectPool(Func<T> factory, uint minCount, uint growSize, uint maxSize)
        {
            _factory = factory;
            _growSize = growSize;
            _maxSize = maxSize;
            Create(minCount);
        }

        /// <summary>
        /// All the objects of the pool, free or handed out.
        /// </summary>
        public int Size => _available.Count + _inUse.Count;

        public int NumInstancesInUse => _inUse.Count;

        public bool HasAvailableInstances => _available.Count > 0 || CanGrow();

        public T Retrieve()
        {
            if (_available.Count == 0)
                Reserve();
            if (_available.Count == 0)
                return null;

            int last = _available.Count - 1;
            T instance = _available[last];
            _available.RemoveAt(last);
            _inUse.Add(instance);
            OnRetrieve(instance);
            return instance;
        }

        /// <summary>
        /// An object that isn't handed out from this pool is left as it is.
        /// </summary>
        public void Release(T instance)
        {
            if (instance == null || !_inUse.Remove(instance))
                return;
            OnRelease(instance);
            _available.Add(instance);
        }

        public void ReleaseAll()
        {
            foreach (T instance in _inUse.ToArray())
                Release(instance);
        }

        /// <summary>
        /// Makes growSize more free objects (fewer at the size limit) and returns how many it
        /// made.
        /// </summary>
        public int Reserve()
        {
            return CanGrow() ? Create(_growSize) : 0;
        }

        public bool Contains(T instance)
        {
            return _inUse.Contains(instance) || _available.Contains(instance);
        }

        public List<T> ToList()
        {
            return new List<T>(_inUse);
        }

        /// <summary>
        /// Hands every object, free or not, to destroy and empties the pool.
        /// </summary>
        public void DestroyAll(Action<T> destroy)
        {
            var all = new List<T>(_inUse);
            all.AddRange(_available);
            _inUse.Clear();
            _available.Clear();
            foreach (T instance in all)
                destroy?.Invoke(instance);
        }

        protected virtual void OnCreate(T instance)
        {
        }

        protected virtual void OnRetrieve(T instance)
        {
        }

        protected virtual void OnRelease(T instance)
        {
        }

        private bool CanGrow()
        {
            return _growSize > 0 && (_maxSize == 0 || Size < _maxSize);
        }

        private int Create(uint count)
        {
            int made = 0;
            for (uint i = 0; i < count && (_maxSize == 0 || Size < _maxSize); ++i)
            {
                T instance = _factory();
                if (instance == null)
                    break;
                OnCreate(instance);
                _available.Add(instance);
                ++made;
            }
            return made;
        }
    }
}
