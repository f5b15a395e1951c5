// Stand-in for the Unity engine's UnityEngine.Profiling, UnityEngine.Assertions and UnityEngine.Pool namespaces.
using System;
using System.Collections.Generic;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
        /// <summary>
        /// Both memory figures here are the managed heap's current size, so they always match.
        /// Unity reports native allocator memory for this one and the reserved managed heap size
        /// for the next.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetTotalMemory(false);
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}

namespace UnityEngine.Assertions
{
    // The game imports this namespace; its checks go through its own Log.Assert.
    public static class Assert
    {
    }
}

namespace UnityEngine.Pool
{
    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_ToReturn;
        readonly Action<T> m_Release;

        internal PooledObject(T value, Action<T> release)
        {
            m_ToReturn = value;
            m_Release = release;
        }

        public void Dispose() => m_Release(m_ToReturn);
    }

    public static class ListPool<T>
    {
        static readonly Stack<List<T>> s_free = new Stack<List<T>>();

        public static List<T> Get() => s_free.Count > 0 ? s_free.Pop() : new List<T>();

        public static PooledObject<List<T>> Get(out List<T> value)
        {
            value = Get();
            return new PooledObject<List<T>>(value, Release);
        }

        public static void Release(List<T> toRelease)
        {
            toRelease.Clear();
            s_free.Push(toRelease);
        }
    }
}
