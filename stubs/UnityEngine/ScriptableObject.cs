// Stand-in for the Unity engine's ScriptableObject: data objects made with CreateInstance.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            // This stub does not check the type first, so an abstract type throws from
            // Activator.CreateInstance; Unity logs an error and returns null instead.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            World.ScriptableObjectCreated(so);
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(className);
                if (t != null && typeof(ScriptableObject).IsAssignableFrom(t))
                    return CreateInstance(t);
            }
            Debug.LogError("Instance of " + className + " couldn't be created because there is no script with that name.");
            return null;
        }
    }
}
