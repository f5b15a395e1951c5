/*
 * Caches an enum type's names and integer values once, at construction, in parallel arrays so that
 * lookups and enumeration avoid repeated reflection. The same index i picks the same member in
 * names, elems and values. The order is the order in which Enum.GetNames returns the names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class EnumIntValuesCache: IEnumerable<EnumIntValuesCache.Elem>, IReadOnlyList<EnumIntValuesCache.Elem>
{
    public struct Elem
    {
        public string  name;
        public int value;
    }

    readonly Elem[]        elems;
    readonly string[]      names;
    /// <summary>
    /// This holds the same numbers as elems, kept as plain ints so that IndexOf scans a flat array.
    /// </summary>
    readonly int[]         values;
    readonly bool          isMaskfield;

    public Elem this[int i]
    {
        get
        {
            return elems[i];
        }
    }

    public int Count
    {
        get
        {
            return elems.Length;
        }
    }

    public string[] Names
    {
        get
        {
            return names;
        }
    }

    public bool IsMaskfield
    {
        get
        {
            return isMaskfield;
        }
    }

    public EnumIntValuesCache( Type type )
    {
        // A non-enum type is rejected before any array is built.
        if ( !type.IsEnum ) throw new ArgumentException( "T must be an enumerated type" );
        names   = Enum.GetNames( type );
        // Enum.GetNames and Enum.GetValues list members in the same order, so names[i] matches
        // values_obj element i.
        Array values_obj = Enum.GetValues( type );
        elems  = new Elem[ values_obj.Length ];
        values = new int[ values_obj.Length ];

        isMaskfield = ReflectionUtil.ClassHasCustomAttribute(type, typeof(FlagsAttribute));

        for ( int i = 0; i < values_obj.Length; ++i )
        {
            elems[ i ].name = names[ i ];
            // For a member declared as 4, this yields 4.
            elems[ i ].value = Convert.ToInt32(values_obj.GetValue(i));
            values[i] = elems[i].value;
        }
    }

    /// <summary>
    /// Linear scan that returns the first matching index, or -1 when no member has the value. When
    /// names share a value, the lower index wins.
    /// </summary>
    public int IndexOf( int value )
    {
        for ( int i = 0; i < values.Length; i++ )
        {
            if ( values[ i ] == value )
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Yields elements in index order, matching the indexer.
    /// </summary>
    public IEnumerator<Elem> GetEnumerator()
    {
        for (int i=0; i < Count; i++)
        {
            yield return elems[i];
        }
    }

    public IReadOnlyList<Elem> GetListRo()
    {
        return elems;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
