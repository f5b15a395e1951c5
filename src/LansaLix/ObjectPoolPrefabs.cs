using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LansaLix
{
    /// <summary>
    /// A pool of copies of a prefab component, made under parent. A copy is active while handed
    /// out and inactive in the pool.
    /// </summary>
    public class ObjectPoolPrefabs<T> : ObjectPool<T> where T : Component
    {
        private readonly Transform _parent;
        private readonly bool _reparentOnRelease;

        /// <param name="maxSize">0 for no limit.</param>
        /// <param name="reparentOnRelease">Puts a released copy back under parent, wherever it was
        /// moved while handed out.</param>
        public ObjectPoolPrefabs(T prefab, Transform parent, uint initialSize, uint growSize = 1u, uint maxSize = 0u, bool reparentOnRelease = false)
            : base(() => Object.Instantiate(prefab, parent), initialSize, growSize, maxSize)
        {
            _parent = parent;
            _reparentOnRelease = reparentOnRelease;
        }

        protected override void OnCreate(T instance)
        {
            instance.gameObject.SetActive(false);
        }

        protected override void OnRetrieve(T instance)
        {
            instance.gameObject.SetActive(true);
        }

        protected override void OnRelease(T instance)
        {
            if (instance == null)
                return;
            if (_reparentOnRelease)
                instance.transform.SetParent(_parent, false);
            instance.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// A pool of whole copies of a prefab GameObject, made under parent. A copy is active while
    /// handed out and inactive in the pool; setupFunc is given each copy as it is made.
    /// </summary>
    public class ObjectPoolWholePrefabs : ObjectPool<GameObject>
    {
        private readonly Transform _parent;
        private readonly bool _reparentOnRelease;

        /// <summary>
        /// The id of the addressable prefab the copies are made from; 0 for none.
        /// </summary>
        public int AddressablePrefabId { get; }

        public ObjectPoolWholePrefabs(GameObject prefab, Transform parent, uint initialSize, uint growSize, bool reparentOnRelease = false, int addressablePrefabId = 0, Action<GameObject> setupFunc = null)
            : base(() => Create(prefab, parent, setupFunc), initialSize, growSize, 0u)
        {
            _parent = parent;
            _reparentOnRelease = reparentOnRelease;
            AddressablePrefabId = addressablePrefabId;
        }

        private static GameObject Create(GameObject prefab, Transform parent, Action<GameObject> setupFunc)
        {
            GameObject instance = Object.Instantiate(prefab, parent);
            setupFunc?.Invoke(instance);
            return instance;
        }

        protected override void OnCreate(GameObject instance)
        {
            instance.SetActive(false);
        }

        protected override void OnRetrieve(GameObject instance)
        {
            instance.SetActive(true);
        }

        protected override void OnRelease(GameObject instance)
        {
            if (instance == null)
                return;
            if (_reparentOnRelease)
                instance.transform.SetParent(_parent, false);
            instance.SetActive(false);
        }
    }
}
