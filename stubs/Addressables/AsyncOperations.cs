// Stand-in for the Addressables package's async operations (UnityEngine.ResourceManagement.AsyncOperations): a status, a result and a Completed event.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    public interface IAsyncOperation<T>
    {
        AsyncOperationStatus Status { get; }
        T Result { get; }
        object Key { get; set; }
        event Action<IAsyncOperation<T>> Completed;
    }

    /// <summary>An operation that is pending (None) until Complete gives it a result; a handler added after that is called at once.</summary>
    public class AsyncOperationBase<T> : IAsyncOperation<T>
    {
        protected T m_Result;
        protected AsyncOperationStatus m_Status = AsyncOperationStatus.None;
        Action<IAsyncOperation<T>> m_Completed;

        public AsyncOperationStatus Status => m_Status;
        public T Result => m_Result;
        bool IsDone => m_Status != AsyncOperationStatus.None;
        public object Key { get; set; }

        public event Action<IAsyncOperation<T>> Completed
        {
            add
            {
                if (IsDone)
                    value?.Invoke(this);
                else
                    m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        internal void Complete(T result, Exception error)
        {
            m_Result = error == null ? result : default;
            m_Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            if (error != null)
                Debug.LogException(error);
            Action<IAsyncOperation<T>> handlers = m_Completed;
            m_Completed = null;
            handlers?.Invoke(this);
        }
    }
}
