// Stand-in for the Malee reorderable-list plug-in's ReorderableAttribute (marks a ReorderableArray field for the inspector).
using System;
using UnityEngine;

namespace Malee
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ReorderableAttribute : PropertyAttribute
    {
        public string elementNameProperty;
        public string elementNameOverride;
        public string elementIconPath;

        public ReorderableAttribute(string elementNameProperty = null, string elementNameOverride = null, string elementIconPath = null)
        {
            this.elementNameProperty = elementNameProperty;
            this.elementNameOverride = elementNameOverride;
            this.elementIconPath = elementIconPath;
        }
    }
}
