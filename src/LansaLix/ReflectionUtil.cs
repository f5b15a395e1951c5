/*
 * Reflection helpers that sort types into kinds and look up attributes, base types and instance
 * methods. Every attribute lookup passes inherit true and either tests whether GetCustomAttributes
 * returned anything or takes its first entry. FieldOrBackingFieldHasCustomAttribute joins two
 * helpers: it checks the field itself, then maps an auto-property backing field back to its
 * property through GetPropertyOfBackingField and checks that property too.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LansaLix
{    
    public static class ReflectionUtil
    {    
        public static bool IsStructOrClass( Type type )
        {
            // Type.IsClass is also true for arrays, strings and delegates, so all of these count
            // here.
            return ( type.IsClass || IsStruct( type ) );
        }
        
        public static bool IsStruct( Type type )
        {
            // Leaves out enums and primitives such as int and double, but counts decimal,
            // DateTime, Nullable<T> and user structs.
            return type.IsValueType && !type.IsEnum && !type.IsPrimitive;
        }

        public static bool IsNullablePrimitive(Type type)
        {
            if ( type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) )
            {
                // Example: int? gives true, while a nullable enum or a nullable user struct gives
                // false.
                return type.GetGenericArguments().Any( t => ( t.IsValueType && t.IsPrimitive ) );
            }
            return false;
        }

        public static bool IsScriptableObject( Type type )
        {
            // True for ScriptableObject itself as well as for every subclass.
            if ( typeof( ScriptableObject ).IsAssignableFrom( type ) )
            {
                return true;
            }
            return false;
        }
        
        public static bool FieldHasCustomAttribute( FieldInfo field, Type attributeType )
        {
            object[] attributes = field.GetCustomAttributes( attributeType, true ); 
            return ( attributes.Length > 0 );
        }
        
        public static T GetFieldCustomAttribute<T>( FieldInfo field ) where T : Attribute
        {
            object[] attributes = field.GetCustomAttributes( typeof( T ), true );
            if ( attributes.Length == 0 )
                return null;
            
            // When several attributes match, only the first one returned is used.
            return attributes[0] as T;
        }
        
        public static bool PropertyHasCustomAttribute( PropertyInfo prop, Type attributeType )
        {
            object[] attributes = prop.GetCustomAttributes( attributeType, true ); 
            return ( attributes.Length > 0 );
        }
        
        public static bool ObjectHasCustomAttribute( object value, Type attributeType )
        {
            // A null value has no type to inspect, so it is reported as having no attribute.
            if ( value == null )
                return false;
            
            object[] attributes = value.GetType().GetCustomAttributes( attributeType, true );
            return ( attributes.Length > 0 );
        }
        
        public static bool FieldOrBackingFieldHasCustomAttribute( FieldInfo field, System.Collections.Generic.IEnumerable<PropertyInfo> propertyInfos, Type attributeType )
        {
            if ( FieldHasCustomAttribute( field, attributeType ) )
                return true;
            
            var propertyInfo = GetPropertyOfBackingField( field, propertyInfos );
            if ( propertyInfo != null && PropertyHasCustomAttribute( propertyInfo, attributeType ) )
            {
                return true;
            }
            
            return false;
        }
        
        public static PropertyInfo GetPropertyOfBackingField( FieldInfo field, System.Collections.Generic.IEnumerable<PropertyInfo> propertyInfos )
        {
            var backingFieldName = ">k__BackingField";
            if ( field.Name.EndsWith( backingFieldName ) )
            {
                // Example: the name <Health>k__BackingField is 23 characters long, so Substring(1,
                // 23 - 1 - 16) gives Health.
                var propertyName = field.Name.Substring( 1, field.Name.Length - 1 - backingFieldName.Length );
                // Gives null when no property in the supplied set has that name.
                return propertyInfos.FirstOrDefault( p => p.Name == propertyName );
            }
            return null;
        }
        
        public static bool ClassHasCustomAttribute( Type classType, Type attributeType )
        {
            object[] attributes = classType.GetCustomAttributes( attributeType, true ); 
            return ( attributes.Length > 0 );
        }
        
        public static T GetClassCustomAttribute<T>( Type classType ) where T : Attribute
        {
            object[] attributes = classType.GetCustomAttributes( typeof( T ), true );
            if ( attributes.Length == 0 )
                return null;
            
            return attributes[0] as T;
        }
        
        public static bool IsSubclass( Type baseClassType, Type subClassType )
        {            
            // Walks up the base chain and compares generic definitions, so typeof(List<>) matches
            // any List<T> subclass; the starting type itself also counts, interfaces are never
            // checked, and object is never matched.
            while ( subClassType != null && subClassType != typeof(object) )
            {
                Type type = subClassType.IsGenericType ? subClassType.GetGenericTypeDefinition() : subClassType;
                
                if ( baseClassType == type )
                {
                    return true;
                }
                subClassType = subClassType.BaseType;
            }

            return false;
        }

        public static MethodInfo FindMethod( Type type, string methodName )
        {
            while ( type != null )
            {
                // Searches instance methods of any visibility and climbs the base types, because
                // GetMethod does not return private methods declared on a base class; an
                // overloaded name makes GetMethod throw AmbiguousMatchException.
                const BindingFlags bindingFlags = BindingFlags.Instance
                                                  | BindingFlags.NonPublic 
                                                  | BindingFlags.Public;
                MethodInfo mi = type.GetMethod( methodName, bindingFlags );
                if ( mi != null )
                    return mi;

                type = type.BaseType;
            }
            return null;
        }
    }
}
