/*
 * Keeps a TResult value in step with the base ObjectField: reading Result lazily casts
 * ObjectField, and setting Result writes it back.
 */
using System;
using Assets.IUnified;

[Serializable]
public abstract class IUnifiedContainer<TResult> : IUnifiedContainerBase.IUnifiedContainerBase where TResult : class
{
    private TResult _result;
    public TResult Result
    {
        get
        {
            // A failed cast leaves _result null, so the cast is retried on the next read.
            if (_result == null)
            {
                _result = ObjectField as TResult;
                return _result;
            }
            else
            {
                return _result;
            }
        }
        set
        {
            _result = value;

            // A value that is not a UnityEngine.Object sets ObjectField to null, while Result
            // still returns the value.
            ObjectField = _result as UnityEngine.Object;
        }
    }

    public UnityEngine.Object Object
    {
        get
        {
            if (ObjectField == null)
            {
                ObjectField = _result as UnityEngine.Object;
            }

            return ObjectField;
        }
    }
}
