// Stand-in for the Unity engine's SortingLayer: each name asked for gets an id of its own, the same on every call.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct SortingLayer
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int> { { "Default", 0 } };

        public static int NameToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count;
                ids.Add(name, id);
            }
            return id;
        }
    }
}
