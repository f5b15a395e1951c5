// Stand-in for the Unity engine's serialization rules: which fields it saves, shared by Instantiate and JsonUtility.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    internal static class SerializationRules
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // The object model's own bookkeeping, never copied field by field.
        static readonly HashSet<Type> s_core = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform),
            typeof(RectTransform), typeof(GameObject), typeof(ScriptableObject)
        };

        internal static bool IsListType(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        internal static bool IsSerializableType(Type t, bool allowCollection = true)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum)
                return true;
            if (typeof(Object).IsAssignableFrom(t))
                return true;
            if (t.IsArray)
                return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (IsListType(t))
                return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.Namespace != null && t.Namespace.StartsWith("System"))
                return false;
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t) || t.ContainsGenericParameters)
                return false;
            return t.IsSerializable;
        }

        static bool IsSerializedField(FieldInfo f, bool standIn)
        {
            if (f.IsStatic || f.IsLiteral || f.IsNotSerialized)
                return false;
            if (f.IsDefined(typeof(SerializeReference), false))
                return true;
            // For a type declared in this stub assembly, private, readonly and unmarked fields are
            // saved too; Unity saves only fields that are public or marked SerializeField, and
            // never readonly ones.
            if (!standIn && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))))
                return false;
            return IsSerializableType(f.FieldType);
        }

        /// <summary>The fields the engine would save for this type, base class fields first.</summary>
        internal static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] found))
                return found;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                if (s_core.Contains(t))
                    continue;
                bool standIn = t.Assembly == typeof(SerializationRules).Assembly;
                foreach (FieldInfo f in t.GetFields(Declared))
                    if (IsSerializedField(f, standIn))
                        list.Add(f);
            }
            return s_fields[type] = list.ToArray();
        }
    }
}
