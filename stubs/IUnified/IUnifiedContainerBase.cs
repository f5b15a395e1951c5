// Stand-in for the IUnified plug-in's IUnifiedContainerBase: the serialized object reference behind an interface-typed field.
using System;
using UnityEngine;

namespace IUnifiedContainerBase
{
    [Serializable]
    public abstract class IUnifiedContainerBase
    {
        [SerializeField]
        protected UnityEngine.Object ObjectField;
    }
}
