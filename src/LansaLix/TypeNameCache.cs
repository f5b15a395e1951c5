using System;
using System.Collections.Generic;

namespace LansaLix
{
    // Need to look up System.Type by string name for very common data swaps, but Type.GetType is too slow. 
    // Implement a caching version here.
    public static class TypeNameCache
    {
        private static Dictionary<string, Type> _nameLookup = new Dictionary<string ,Type>();
        
        public static Type GetType( string typeName )
        {
            Type type;
            if ( _nameLookup.TryGetValue( typeName, out type ) )
                return type;

            Type typeLookup = Type.GetType( typeName );
            // Misses are stored as null too, so a name that fails once keeps returning null
            // without retrying.
            _nameLookup.Add( typeName, typeLookup );
            return typeLookup;
        }
    }
}
