/*
 * Maps symbol keys to values of type T in a Dictionary keyed by CoreSymbol's uint value, so a
 * lookup by name costs one key computation. When T is an enum and auto-population is on, every
 * enum member is added under the key of its name. For editor lists, the keys are copied into an
 * array on the first index lookup and the values are turned into strings on demand. A position in
 * one array therefore names the entry at the same position in the other.
 */
using System;
using System.Collections.Generic;

namespace LansaLix
{
    /// <summary>
    /// A key value table of string and literal type
    /// </summary>
    public class CoreSymbolTable<T>
    {
        public int Count { get { return mTable.Count; } }
        protected Dictionary<uint, T> mTable = new Dictionary<uint, T>();

        // Container for editor support
        protected uint[] _keyArray = null;
        protected string[] _valueDisplayArray = null;
        /// <summary>
        /// Always auto-populates; the bool constructor can start empty instead.
        /// </summary>
        public CoreSymbolTable()
        {
            AutoPopulateDictionary();

        }
        public CoreSymbolTable(bool autoPopulate)
        {
            if (autoPopulate == true)
            {
                AutoPopulateDictionary();
            }
        }
        public void Add(CoreSymbol symbolKey, T value)
        {
            if (mTable != null)
            {
                // Dictionary.Add throws ArgumentException on a key already present, including one
                // added by auto-population.
                mTable.Add(symbolKey.m_value, value);
            }
        }
        public void AddName(string keyName, T value)
        {
            if (mTable != null)
            {
                CoreSymbol symbolKey = new CoreSymbol(keyName);
                mTable.Add(symbolKey.m_value, value);
            }
        }
        public bool TryGetValue(CoreSymbol symbolKey, out T value, T valueDefault)
        {
            // The out value is pre-assigned because the lookup below is skipped when mTable is
            // null.
            value = default(T);
            if (((mTable != null) && mTable.TryGetValue(symbolKey.m_value, out value)) == true)
            {
                return true;
            }

            // A miss hands back valueDefault rather than default(T).
            value = valueDefault;
            return false;
        }
        public bool TryGetValue(uint hashCode, out T value, T valueDefault)
        {
            value = default(T);
            if (((mTable != null) && mTable.TryGetValue(hashCode, out value)) == true)
            {
                return true;
            }

            value = valueDefault;
            return false;
        }
        /// <summary>
        /// Called with a uint, this overload returns a position; the int overload below instead
        /// returns the key at a position.
        /// </summary>
        public int IndexOfSymbolHashCode(uint hashCode)
        {
            if (_keyArray == null)
            {
                // Built once by whichever index method runs first; entries added afterwards are
                // not in it.
                _keyArray = new uint[mTable.Keys.Count];
                mTable.Keys.CopyTo(_keyArray, 0);
            }

            for (int i = 0; i < _keyArray.Length; ++i)
            {
                if (_keyArray[i] == hashCode)
                {
                    return i;
                }

            }

            // 0 is returned when no key matches.
            return 0;
        }
        /// <summary>
        /// Resized when the entry count changes and refilled on each call in dictionary value order, which
        /// matches the key copy order while the table is unchanged.
        /// </summary>
        public string[] GetTableDisplayList()
        {
            if ((_valueDisplayArray == null) || (_valueDisplayArray.Length != mTable.Values.Count))
            {
                _valueDisplayArray = new string[mTable.Values.Count];
            }

            int i = 0;
            foreach (T value in mTable.Values)
            {
                _valueDisplayArray[i++] = value.ToString();
            }

            return _valueDisplayArray;
        }
        public uint IndexOfSymbolHashCode(int index)
        {
            if (_keyArray == null)
            {
                _keyArray = new uint[mTable.Keys.Count];
                mTable.Keys.CopyTo(_keyArray, 0);
            }

            // Only the upper bound is checked, so a negative index throws
            // IndexOutOfRangeException.
            if (index < _keyArray.Length)
            {
                return _keyArray[index];
            }

            return 0;
        }
        protected void AutoPopulateDictionary()
        {
            Type type = typeof(T);

            if (type.IsEnum == true)
            {
                Array enumValues;
                string[] names;

                enumValues = Enum.GetValues(type);
                names = Enum.GetNames(type);
                if ((enumValues != null) && (names != null) && (names.Length > 0))
                {

                    for (int i = 0; i < names.Length; ++i)
                    {
                        // The key is computed from the member's name, not its number, so
                        // TryGetValue with a CoreSymbol built from "Idle" finds the member Idle.
                        CoreSymbol symbol = new CoreSymbol(names[i]);
                        if (symbol != null)
                        {
                            mTable.Add(symbol.m_value, (T)enumValues.GetValue(i));
                        }

                    }
                }
            }

        }

    }
}
