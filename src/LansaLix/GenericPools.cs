/*
 * Keeps one object pool per closed type in a static dictionary, creating each pool the first time
 * any getter asks for that type. The plain Get/Release pair builds pools that construct with new
 * T(), while the specialized getters for lists, weak-reference lists, hash sets, dictionaries,
 * queues, string builders, HadesRNG and BitArray build pools with their own factory and, for
 * collections, a release callback that clears them. Most getters come in two forms: one returns
 * the object directly for a later Release call, the other hands it back through an out parameter
 * and returns the pool's UsingGenericPoolObject wrapper. List, weak-reference list, hash set and
 * queue getters log an error if a fetched object is not empty and can seed it with initial
 * elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using LansaLix.Logging;

namespace LansaLix
{
    public static class GenericPools
    {
        /// <summary>
        /// Pool factory handed to GetPool, so a pool is only constructed on a cache miss.
        /// </summary>
        public delegate GenericPool<T> CreatePool<T>() where T : class;
        /// <summary>
        /// Keyed by the exact closed type, e.g. List&lt;int&gt; and List&lt;string&gt; get separate
        /// pools; no code here removes an entry, so pools live as long as the static class.
        /// </summary>
        private static readonly Dictionary<Type, IGenericPool> _poolDict = new Dictionary<Type, IGenericPool>();

        // For debugging purposes only. Just a way to get a high level overview of what is in the generic object pool system and how much memory it is holding.
        public static string GetReport(string filter)
        {
            StringBuilder report = new StringBuilder();

            foreach (var keyValuePair in _poolDict)
            {
                var type = keyValuePair.Key;
                var genericPool = keyValuePair.Value;

                string typeString = type.ToString();
                // A null or empty filter lists every pool; otherwise the match is a
                // case-insensitive substring test on Type.ToString, e.g. filter list matches
                // System.Collections.Generic.List`1[System.Int32].
                if (String.IsNullOrEmpty(filter) == false && typeString.ToLower().Contains(filter.ToLower()) == false)
                {
                    continue;
                }

                var numActive = genericPool.GetNumActive();
                var numAlloced = genericPool.GetNumAlloced();
                var maxExpectedSize = genericPool.GetMaxExpectedSize();

                report.AppendLine($"{typeString} - Active ({numActive}) | Alloced ({numAlloced}) | Max Expected ({maxExpectedSize})");
            }

            return report.ToString();
        }

        private static GenericPool<T> GetPool<T>(CreatePool<T> fnCreatePool) where T : class
        {
            var type = typeof(T);
            // On a miss the factory runs once and its pool is cached; later calls for the same
            // type ignore their factory argument. Because the key is typeof(T) alone,
            // Get<List<int>>() and GetList<int>() share one slot, and whichever runs first decides
            // which factory and release callback that type's pool uses.
            if (_poolDict.TryGetValue(type, out var genericPool) == false)
            {
                genericPool = fnCreatePool();
                _poolDict.Add(type, genericPool);
            }

            // The cached value is stored as IGenericPool, so it is cast back to the concrete pool
            // type.
            return genericPool as GenericPool<T>;
        }

        private static GenericPool<T> GetGenericPool<T>() where T : class, new()
        {
            // Only a create function is supplied here, so objects fetched through Get<T> get no
            // clearing callback from this code.
            return GetPool<T>(() => new GenericPool<T>(() => new T()));
        }

        public static T Get<T>() where T : class, new()
        {
            var genericPool = GetGenericPool<T>();
            return genericPool.Get();
        }

        public static UsingGenericPoolObject<T> Get<T>(out T poolObject) where T : class, new()
        {
            var genericPool = GetGenericPool<T>();
            return genericPool.Get(out poolObject);
        }

        /// <summary>
        /// Release finds the pool through the same typeof(T) key, so it creates one if Get&lt;T&gt;
        /// was never called for that type.
        /// </summary>
        public static void Release<T>(T poolObject) where T : class, new()
        {
            var genericPool = GetGenericPool<T>();
            genericPool.Release(poolObject);
        }

        /// <summary>
        /// The limit is stored on the pool and shown by GetReport as Max Expected.
        /// </summary>
        public static void SetMaxExpectedSize<T>(int maxExpectedSize) where T : class, new()
        {
            var genericPool = GetGenericPool<T>();
            genericPool.SetMaxExpectedSize(maxExpectedSize);
        }

        /// <summary>
        /// Compiled out, calls included, unless LANSALIX_DEVELOPMENT is defined, so it must never
        /// carry behaviour the game depends on.
        /// </summary>
        [Conditional("LANSALIX_DEVELOPMENT")]
        private static void AssertNotUsingGenericPoolGetWhenShouldBeUsingSpecializedPoolGet<T>()
        {
            bool isStringBuilder = (typeof(T) == typeof(StringBuilder));
            bool isGenericList = ( typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(List<>) );
            bool isGenericHashSet = ( typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(HashSet<>) );
            bool isGenericDictionary = ( typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(Dictionary<,>) );

            // Tests against StringBuilder and the open generic definitions of List, HashSet and
            // Dictionary, so any List<X> is caught whatever X is, and logs which specialized
            // getter to use; each branch returns after its single error.
            if ( isStringBuilder || isGenericList || isGenericHashSet || isGenericDictionary )
            {
                if ( isStringBuilder )
                {
                    Log.Error(LogGroups.Engine, $"Must call GenericPools.GetStringBuilder(out StringBuilder sb) instead of GenericPools.Get(out StringBuilder sb). It handles init/cleanup. - {typeof(T)}");
                    return;
                }

                if ( isGenericList )
                {
                    Log.Error(LogGroups.Engine, $"Must call GenericPools.GetList(out List<T> value) instead of GenericPools.Get(out List<T> value). It handles init/cleanup. - List<{typeof(T).GetGenericArguments()[0]}>");
                    return;
                }

                if ( isGenericHashSet )
                {
                    Log.Error(LogGroups.Engine, $"Must call GenericPools.GetHashSet(out HashSet<T> value) instead of GenericPools.Get(out HashSet<T> value). It handles init/cleanup. - HashSet<{typeof(T).GetGenericArguments()[0]}>");
                    return;
                }

                if ( isGenericDictionary )
                {
                    Log.Error(LogGroups.Engine, $"Must call GenericPools.GetDictionary(out Dictionary<TKey, TValue> value) instead of GenericPools.Get(out Dictionary<TKey, TValue> value). It handles init/cleanup. - Dictionary<{typeof(T).GetGenericArguments()[0]}, {typeof(T).GetGenericArguments()[1]}>");
                    return;
                }

                Log.Error(LogGroups.Engine, $"This should be a unreachable code path. Probably added error logic above, but no error logging for it? - {typeof(T)}");
            }
        }

        // List<T> functionality
        public static GenericPool<List<T>> GetListPool<T>()
        {
            // The release callback clears the list, and InitList treats a non-empty list fetched
            // from this pool as an error.
            return GetPool<List<T>>(() => new GenericPool<List<T>>(createFunc: () => new List<T>(), retrieveFunc: null, releaseFunc: (list) => list.Clear()));
        }

        private static void InitList<T, EnumerableT>(List<T> list, EnumerableT initialElems) where EnumerableT : class, IEnumerable<T>
        {
            // Logs only the element type name and then proceeds, so leftover items stay in the
            // list ahead of any initial elements.
            if ( list.Count != 0 )
            {
                Log.Error(LogGroups.Engine, typeof(T).Name);
            }

            if ( initialElems != null )
            {
                list.AddRange(initialElems);
            }
        }

        private static List<T> GetListImpl<T, EnumerableT>(EnumerableT initialElems = null) where EnumerableT : class, IEnumerable<T>
        {
            var list = GetListPool<T>().Get();
            InitList<T, EnumerableT>(list, initialElems);
            return list;
        }

        /// <summary>
        /// A List&lt;T&gt; argument binds to the List&lt;T&gt; overload and an argument-less call
        /// to the parameterless one, so every form ends in GetListImpl with EnumerableT set to the
        /// argument's static type; a null argument leaves the list empty.
        /// </summary>
        public static List<T> GetList<T>(IEnumerable<T> initialElems = null)            { return GetListImpl<T, IEnumerable<T>>(initialElems); }
        public static List<T> GetList<T>(List<T> initialElems = null)                   { return GetListImpl<T, List<T>>(initialElems); }
        public static List<T> GetList<T>()                                              { return GetListImpl<T, List<T>>(null); }

        /// <summary>
        /// Same as the returning form but fetches through the pool's out-parameter Get, so the
        /// caller receives both the list and the wrapper.
        /// </summary>
        private static UsingGenericPoolObject<List<T>> GetListImpl<T, EnumerableT>(out List<T> list, EnumerableT initialElems = null) where EnumerableT : class, IEnumerable<T>
        {
            var ret = GetListPool<T>().Get(out list);
            InitList<T, EnumerableT>(list, initialElems);
            return ret;
        }

        public static UsingGenericPoolObject<List<T>> GetList<T>(out List<T> list, IEnumerable<T> initialElems = null)   { return GetListImpl<T, IEnumerable<T>>(out list, initialElems); }
        public static UsingGenericPoolObject<List<T>> GetList<T>(out List<T> list, List<T> initialElems = null)          { return GetListImpl<T, List<T>>(out list, initialElems); }
        public static UsingGenericPoolObject<List<T>> GetList<T>(out List<T> list)                                      { return GetListImpl<T, List<T>>(out list, null); }

        /// <summary>
        /// Returns the list to the same pool GetList uses for T, creating that pool if it does not
        /// exist yet.
        /// </summary>
        public static void ReleaseList<T>(List<T> list)
        {
            GenericPool<List<T>> genericPool = GetListPool<T>();
            genericPool.Release(list);
        }

        // WeakRefList<T> functionality
        private static GenericPool<WeakRefList<T>> GetWeakRefListPool<T>() where T : IHasWeakRef<T>
        {
            // Mirrors the List<T> pool: created on first use and cleared through its release
            // callback.
            return GetPool<WeakRefList<T>>(() => new GenericPool<WeakRefList<T>>(createFunc: () => new WeakRefList<T>(), retrieveFunc: null, releaseFunc: (list) => list.Clear()));
        }

        private static void InitWeakRefList<T, EnumerableT>(WeakRefList<T> list, EnumerableT initialElems) where T:IHasWeakRef<T> where EnumerableT : class, IEnumerable<WeakRef<T>>
        {
            // Same empty check as InitList; initial elements are WeakRef<T> values appended in
            // enumeration order.
            if ( list.Count != 0 )
            {
                Log.Error(LogGroups.Engine, typeof(T).Name);
            }

            if ( initialElems != null )
            {
                list.AddRange(initialElems);
            }
        }

        private static WeakRefList<T> GetWeakRefListImpl<T, EnumerableT>(EnumerableT initialElems = null) where T : IHasWeakRef<T> where EnumerableT : class, IEnumerable<WeakRef<T>>
        {
            var list = GetWeakRefListPool<T>().Get();
            InitWeakRefList<T, EnumerableT>(list, initialElems);
            return list;
        }

        /// <summary>
        /// These overloads resolve the same way as the GetList family, keyed on the static type of
        /// the WeakRef&lt;T&gt; sequence.
        /// </summary>
        public static WeakRefList<T> GetWeakRefList<T>(IEnumerable<WeakRef<T>> initialElems = null) where T : IHasWeakRef<T>    { return GetWeakRefListImpl<T, IEnumerable<WeakRef<T>>>(initialElems); }
        public static WeakRefList<T> GetWeakRefList<T>(WeakRefList<T> initialElems = null) where T : IHasWeakRef<T>             { return GetWeakRefListImpl<T, WeakRefList<T>>(initialElems); }
        public static WeakRefList<T> GetWeakRefList<T>() where T : IHasWeakRef<T>                                               { return GetWeakRefListImpl<T, WeakRefList<T>>(null); }

        private static UsingGenericPoolObject<WeakRefList<T>> GetWeakRefListImpl<T, EnumerableT>(out WeakRefList<T> list, EnumerableT initialElems = null) where T : IHasWeakRef<T> where EnumerableT : class, IEnumerable<WeakRef<T>>
        {
            var ret = GetWeakRefListPool<T>().Get(out list);
            InitWeakRefList<T, EnumerableT>(list, initialElems);
            return ret;
        }

        public static UsingGenericPoolObject<WeakRefList<T>> GetWeakRefList<T>(out WeakRefList<T> list, IEnumerable<WeakRef<T>> initialElems = null) where T : IHasWeakRef<T>    { return GetWeakRefListImpl<T, IEnumerable<WeakRef<T>>>(out list, initialElems); }
        public static UsingGenericPoolObject<WeakRefList<T>> GetWeakRefList<T>(out WeakRefList<T> list, WeakRefList<T> initialElems = null) where T : IHasWeakRef<T>             { return GetWeakRefListImpl<T, WeakRefList<T>>(out list, initialElems); }
        public static UsingGenericPoolObject<WeakRefList<T>> GetWeakRefList<T>(out WeakRefList<T> list) where T : IHasWeakRef<T>                                               { return GetWeakRefListImpl<T, WeakRefList<T>>(out list, null); }

        public static void ReleaseWeakRefList<T>(WeakRefList<T> list) where T : IHasWeakRef<T>
        {
            GenericPool<WeakRefList<T>> weakRefListPool = GetWeakRefListPool<T>();
            weakRefListPool.Release(list);
        }

        // HashSet<T> functionality
        private static GenericPool<HashSet<T>> GetHashSetPool<T>()
        {
            return GetPool<HashSet<T>>(() => new GenericPool<HashSet<T>>(createFunc: () => new HashSet<T>(), retrieveFunc: null, releaseFunc: (hashSet) => hashSet.Clear()));
        }

        private static void InitHashSet<T>(HashSet<T> hashSet, IEnumerable<T> initialElems)
        {
            if ( hashSet.Count != 0 )
            {
                Log.Error(LogGroups.Engine, typeof(T).Name);
            }

            if ( initialElems != null )
            {
                // UnionWith drops duplicates, so seeding with 1, 1, 2 yields a set of two
                // elements.
                hashSet.UnionWith(initialElems);
            }
        }

        public static HashSet<T> GetHashSet<T>(IEnumerable<T> initialElems = null)
        {
            var hashSet = GetHashSetPool<T>().Get();
            InitHashSet(hashSet, initialElems);
            return hashSet;
        }

        public static UsingGenericPoolObject<HashSet<T>> GetHashSet<T>(out HashSet<T> hashSet, IEnumerable<T> initialElems = null)
        {
            var ret = GetHashSetPool<T>().Get(out hashSet);
            InitHashSet(hashSet, initialElems);
            return ret;
        }

        public static void ReleaseHashSet<T>(HashSet<T> hashSet)
        {
            GenericPool<HashSet<T>> hashSetPool = GetHashSetPool<T>();
            hashSetPool.Release(hashSet);
        }

        // Dictionary<T, U> functionality
        private static GenericPool<Dictionary<T, U>> GetDictionaryPool<T, U>()
        {
            return GetPool<Dictionary<T, U>>(() => new GenericPool<Dictionary<T, U>>(createFunc: () => new Dictionary<T, U>(), retrieveFunc: null, releaseFunc: (dict) => dict.Clear()));
        }

        /// <summary>
        /// Dictionaries get no emptiness check and no seeding; the pool's release callback is the
        /// only thing in this code that clears them.
        /// </summary>
        public static Dictionary<T, U> GetDictionary<T, U>()
        {
            return GetDictionaryPool<T, U>().Get();
        }

        public static UsingGenericPoolObject<Dictionary<T, U>> GetDictionary<T, U>(out Dictionary<T, U> dict)
        {
            return GetDictionaryPool<T, U>().Get(out dict);
        }

        public static void ReleaseDictionary<T, U>(Dictionary<T, U> dict)
        {
            GenericPool<Dictionary<T, U>> dictionaryPool = GetDictionaryPool<T, U>();
            dictionaryPool.Release(dict);
        }

        // Queue<T> functionality
        private static GenericPool<Queue<T>> GetQueuePool<T>()
        {
            return GetPool<Queue<T>>(() => new GenericPool<Queue<T>>(createFunc: () => new Queue<T>(), retrieveFunc: null, releaseFunc: (queue) => queue.Clear()));
        }

        private static void InitQueue<T, EnumerableT>(Queue<T> queue, EnumerableT initialElems) where EnumerableT : class, IEnumerable<T>
        {
            if ( queue.Count != 0 )
            {
                Log.Error(LogGroups.Engine, typeof(T).Name);
            }

            if ( initialElems != null )
            {
                // Enqueued in enumeration order, so the first initial element is the first one
                // dequeued.
                foreach (var elem in initialElems)
                {
                    queue.Enqueue(elem);
                }
            }
        }

        private static Queue<T> GetQueueImpl<T, EnumerableT>(EnumerableT initialElems = null) where EnumerableT : class, IEnumerable<T>
        {
            var queue = GetQueuePool<T>().Get();
            InitQueue<T, EnumerableT>(queue, initialElems);
            return queue;
        }

        public static Queue<T> GetQueue<T>(IEnumerable<T> initialElems = null)  { return GetQueueImpl<T, IEnumerable<T>>(initialElems); }
        public static Queue<T> GetQueue<T>(List<T> initialElems = null)         { return GetQueueImpl<T, List<T>>(initialElems); }
        /// <summary>
        /// The parameterless overload passes null, so the fetched queue gets only the empty check
        /// and no seeding.
        /// </summary>
        public static Queue<T> GetQueue<T>()                                    { return GetQueueImpl<T, List<T>>(null); }

        private static UsingGenericPoolObject<Queue<T>> GetQueueImpl<T, EnumerableT>(out Queue<T> queue, EnumerableT initialElems = null) where EnumerableT : class, IEnumerable<T>
        {
            var ret = GetQueuePool<T>().Get(out queue);
            InitQueue<T, EnumerableT>(queue, initialElems);
            return ret;
        }

        public static UsingGenericPoolObject<Queue<T>> GetQueue<T>(out Queue<T> queue, IEnumerable<T> initialElems = null)   { return GetQueueImpl<T, IEnumerable<T>>(out queue, initialElems); }
        public static UsingGenericPoolObject<Queue<T>> GetQueue<T>(out Queue<T> queue, List<T> initialElems = null)          { return GetQueueImpl<T, List<T>>(out queue, initialElems); }
        public static UsingGenericPoolObject<Queue<T>> GetQueue<T>(out Queue<T> queue)                                      { return GetQueueImpl<T, List<T>>(out queue, null); }

        public static void ReleaseQueue<T>(Queue<T> queue)
        {
            GenericPool<Queue<T>> queuePool = GetQueuePool<T>();
            queuePool.Release(queue);
        }

        // StringBuilder
        private static GenericPool<StringBuilder> GetStringBuilderPool()
        {
            // The release callback empties the builder with StringBuilder.Clear, which keeps its
            // capacity for the next user.
            return GetPool<StringBuilder>(() => new GenericPool<StringBuilder>(createFunc: () => new StringBuilder(), retrieveFunc: null, releaseFunc: (stringBuilder) => stringBuilder.Clear()));
        }

        public static StringBuilder GetStringBuilder()
        {
            return GetStringBuilderPool().Get();
        }

        public static UsingGenericPoolObject<StringBuilder> GetStringBuilder(out StringBuilder stringBuilder)
        {
            return GetStringBuilderPool().Get(out stringBuilder);
        }

        // HadesRNG
        private static GenericPool<HadesRNG> GetHadesRNGPool()
        {
            // Each new generator is constructed with 0 as its argument and no release callback is
            // given, so nothing here resets a generator between users and a fetched one may carry
            // state left by its previous user.
            return GetPool<HadesRNG>(() => new GenericPool<HadesRNG>(createFunc: () => new HadesRNG(0), retrieveFunc: null, releaseFunc: null));
        }

        public static HadesRNG GetHadesRNG()
        {
            return GetHadesRNGPool().Get();
        }

        public static UsingGenericPoolObject<HadesRNG> GetHadesRNG(out HadesRNG rng)
        {
            return GetHadesRNGPool().Get(out rng);
        }

        // BitArray
        private static GenericPool<BitArray> GetBitArrayPool()
        {
            // New arrays start at 32 bits and no release callback is given, so an array comes back
            // with whatever length and bits it was returned with.
            return GetPool<BitArray>(() => new GenericPool<BitArray>(createFunc: () => new BitArray(32), retrieveFunc: null, releaseFunc: null));
        }

        private static void InitBitArray(BitArray bitArray, int initNumBits)
        {
            // Length only grows: a pooled 64-bit array asked for 16 bits stays 64 long, while a
            // 32-bit one asked for 100 becomes 100 long. SetAll then clears every bit, so callers
            // should read Length rather than assume it equals initNumBits.
            if ( initNumBits > bitArray.Length )
            {
                bitArray.Length = initNumBits;
            }

            bitArray.SetAll(false);
        }

        /// <summary>
        /// Only an out-parameter form exists, and InitBitArray clears all bits on every fetch, so
        /// contents from a previous user never carry over.
        /// </summary>
        public static UsingGenericPoolObject<BitArray> GetBitArray(out BitArray bitArray, int initNumBits = 32)
        {
            var ret = GetBitArrayPool().Get(out bitArray);
            InitBitArray(bitArray, initNumBits);

            return ret;
        }
    }
}
