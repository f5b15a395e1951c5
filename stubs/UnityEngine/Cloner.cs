// Stand-in for the Unity engine's Instantiate: clones an object (a GameObject with its hierarchy and components), copying the saved fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly object Keep = new object();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                GameObject clone;
                World.s_suppressLifecycle++;
                try
                {
                    clone = CloneTree(source, map);
                    clone.name = source.name + "(Clone)";
                    foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                        if (pair.Key is Component c && !(c is Transform))
                            CopyFields(c, pair.Value, map, 0);
                    if (parent != null)
                        clone.transform.SetParent(parent, worldPositionStays);
                    if (position.HasValue)
                    {
                        clone.transform.position = position.Value;
                        clone.transform.rotation = rotation.Value;
                    }
                }
                finally
                {
                    World.s_suppressLifecycle--;
                }
                if (clone.activeInHierarchy)
                    World.HierarchyActiveChanged(clone, true);
                return original is GameObject ? clone : map[original];
            }
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, map, 0);
                copy.name = so.name + "(Clone)";
                World.ScriptableObjectCreated(copy);
                return copy;
            }
            Type type = original.GetType();
            ConstructorInfo copyCtor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { type }, null);
            Object asset;
            if (copyCtor != null)
                asset = (Object)copyCtor.Invoke(new object[] { original });
            else
            {
                // Without a copy constructor, every instance field, serialized or not, is copied
                // as it stands. Arrays and other reference fields are therefore shared with the
                // original, while a clone made by Unity holds its own data.
                asset = (Object)FormatterServices.GetUninitializedObject(type);
                for (Type t = type; t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(asset, f.GetValue(original));
                asset.InitAsNew();
            }
            asset.name = original.name + "(Clone)";
            return asset;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            if (source.transform is RectTransform)
                go.ReplaceTransform(new RectTransform());
            go.transform.CopyPlacement(source.transform);
            go.tag = source.tag;
            go.layer = source.layer;
            go.SetActiveRaw(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(copy);
                World.ComponentAdded(copy);
                if (c is Behaviour b)
                    ((Behaviour)copy).enabled = b.enabled;
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                if (child.gameObject.m_destroyed)
                    continue;
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.AttachRaw(go.transform);
            }
            return go;
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializationRules.Fields(source.GetType()))
            {
                object v = CloneValue(f.GetValue(source), map, depth);
                if (v != Keep)
                    f.SetValue(target, v);
            }
        }

        static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null)
                return null;
            if (value is Object o)
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string)
                return value;
            if (depth >= 10)
                return Keep;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object e = CloneValue(array.GetValue(i), map, depth + 1);
                    if (e != Keep) copy.SetValue(e, i);
                }
                return copy;
            }
            if (SerializationRules.IsListType(t))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                {
                    object e = CloneValue(item, map, depth + 1);
                    copy.Add(e == Keep ? null : e);
                }
                return copy;
            }
            if (!SerializationRules.IsSerializableType(t))
                return Keep;
            if (t.IsValueType && t.Assembly == typeof(Cloner).Assembly)
                return value;
            object result = t.IsValueType ? System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(value)
                : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
                ? FormatterServices.GetUninitializedObject(t)
                : Activator.CreateInstance(t, true);
            CopyFields(value, result, map, depth + 1);
            return result;
        }
    }
}
