using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using LansaLix.Logging;
using Log = LansaLix.Logging.Log;


namespace LansaLix
{
    /// <summary>
    /// Creates and maintains a pool of reusable objects
    /// 
    /// 1) Fallback for cases where you'd want to avoid allocation, but can't pool an object directly (as in, you can't statically reference the type)
    /// 2) Lower Maintenance, all of our pools basically looked exactly the same, so why not just create a generic version to improve maintenance and reduce bugs
    /// </summary>
    public sealed class GenericPool<T> : IGenericPool where T : class
    {
        /// <summary>
        /// Holds only inactive objects. _numAlloced counts every object ever created and is never
        /// decremented, so active is alloced minus stacked.
        /// </summary>
        private readonly Stack<T> _pool = new Stack<T>();
        private int _numAlloced;

        private Func<T> _fnAllocPoolObj; // can't be readonly since that doesn't play nicely with serialization
        private Action<T> _fnInitPoolObj; // can't be readonly since that doesn't play nicely with serialization
        private Action<T> _fnDeinitPoolObj; // can't be readonly since that doesn't play nicely with serialization

        private int _maxExpectedSize;
        public const int MaxExpectedSizeDefault = 100;


        public GenericPool(Func<T> createFunc,
                           Action<T> retrieveFunc = null,
                           Action<T> releaseFunc = null,
                           int maxExpectedSize = 0) // so we can support serialized constructors
        {
            _fnAllocPoolObj = createFunc;
            _fnInitPoolObj = retrieveFunc;
            _fnDeinitPoolObj = releaseFunc;
            _maxExpectedSize = maxExpectedSize;
        }

        public int GetNumActive()
        {
            // Example: 5 objects allocated with 2 back in the stack gives 3 active.
            return GetNumAlloced() - GetNumInactive();
        }

        public int GetNumInactive()
        {
            return _pool.Count;
        }


        public int GetNumAlloced()
        {
            return _numAlloced;
        }

        public int GetMaxExpectedSize()
        {
            return _maxExpectedSize;
        }


        public T Get()
        {
            T poolObject;
            if (_pool.Count > 0)
            {
                poolObject = _pool.Pop();
            }
            else
            {
                poolObject = _fnAllocPoolObj();
                ++_numAlloced;
            }

            // Init runs on every Get, for reused and new objects alike, before the object's own
            // OnGet hook.
            _fnInitPoolObj?.Invoke(poolObject);

            if (poolObject is IGenericPoolObjectOnGet onGetPoolObj)
            {
                onGetPoolObj.OnGetGenericPoolObject();
            }

            // A size of zero or less is resolved lazily on the first Get: from the object's
            // interface if it has one, else 100. Clamping to at least 1 means this resolves only
            // once.
            if (_maxExpectedSize <= 0)
            {
                _maxExpectedSize = MaxExpectedSizeDefault;
                if (poolObject is IGenericPoolObjectMaxExpectedSize onMaxExpectedSize)
                {
                    _maxExpectedSize = Math.Max(1, onMaxExpectedSize.GetGenericPoolMaxExpectedSize());
                }
            }

            // Only logs and still hands out the object. It logs at Error level only in development
            // builds for objects marked with the error interface, and at Warning level otherwise.
            if (GetNumActive() > _maxExpectedSize)
            {
                var type = CoreUtil.IsDevelopmentBuild() && poolObject is IGenericPoolObjectErrorWhenOverMaxExpected
                               ? LogType.Error
                               : LogType.Warning;
                // NOTE ~ this can be a very noisy warning if this condition happens a lot, especially in testing running on higher scene/build configurations
                Log.LogAType(type, LogGroups.Engine, $"Max expected size exceeded when trying to get object from pool GenericPool<{CoreUtil.GetDebugName(typeof(T))}> MaxExpectedSize: {_maxExpectedSize}, [DDI] NumActive {GetNumActive()}, NumAllocated: {_numAlloced}",
                          LogOptions.ReduceDuplicates);
            }

            return poolObject;
        }

        public void SetMaxExpectedSize(int maxExpectedSize)
        {
            // Clamped to at least 1, so passing 0 does not make the next Get resolve the size
            // again.
            _maxExpectedSize = Math.Max(1, maxExpectedSize);
        }

        /// <param name="poolObject">The element was taken from the pool</param>
        /// <returns>Struct representing the using-Dispose pattern, to automatically return the object back to the pool</returns>
        public UsingGenericPoolObject<T> Get(out T poolObject)
        {
            poolObject = this.Get();
            // Disposing the returned struct calls Release on this pool with the same object.
            return new UsingGenericPoolObject<T>(this, poolObject);
        }


        public void Release(T poolObject)
        {
            // The object is back in the stack before its release hook and the deinit callback run.
            _pool.Push(poolObject);

            if (poolObject is IGenericPoolObjectOnRelease onReleasePoolObj)
            {
                onReleasePoolObj.OnReleaseGenericPoolObject();
            }

            _fnDeinitPoolObj?.Invoke(poolObject);
        }
    }


    /// <summary>
    /// The idea of this struct was to try to have a simple pattern that makes it so you can't forget to return the pool element
    ///
    /// Ex:
    /// <code>
    /// using(pool.Get(out var elem)) 
    /// {
    ///     elem.DoStuff();          
    /// } // dispose of this object return elem back to the pool
    /// </code>
    /// </summary>
    public struct UsingGenericPoolObject<T> : IDisposable where T : class
    {
        private readonly GenericPool<T> _pool;

        private readonly T _poolObject;


        public UsingGenericPoolObject(GenericPool<T> pool, T poolObject)
        {
            _pool = pool;
            _poolObject = poolObject;
        }


        public T Get()
        {
            return _poolObject;
        }


        public void Dispose()
        {
            _pool.Release(_poolObject);
        }
    }
}
