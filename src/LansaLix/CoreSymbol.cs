/*
 * Turns a string or an enum value into a uint key, so symbols can be compared and hashed by one
 * number instead of by text. A string goes through CoreCRC.GenerateCRC, while an enum uses its
 * numeric value. Both kinds share one key space, so a symbol built from an enum member does not
 * equal one built from that member's name. CoreSymbol keeps only the number; CoreSymbolName also
 * keeps the text in a StringBuilder so it can be turned back into a string. Equality and hash
 * codes rest on m_value alone.
 */
using System;
using System.Text;
using System.Collections.Generic;
namespace LansaLix
{

    /// <summary>
    ///     Make a crc from a string,
    ///     Store the crc for faster comparison or searching as a key to some value
    /// </summary>
    public class CoreSymbol : IEquatable<CoreSymbol>
    {
        public static Dictionary<uint, CoreSymbol> registeredSymbolTable = new Dictionary<uint, CoreSymbol>();

        public const uint invalidSymbol = 0;
        public uint m_value = 0;
        /// <summary>
        /// Assigned only by Set(Enum); the copy constructor does not carry it over.
        /// </summary>
        public Enum m_evalue = null;

        public CoreSymbol()
        {
            m_value = 0;
        }
        public CoreSymbol(string name)
        {
            Set(name);
        }
        public CoreSymbol(CoreSymbol other)
        {
            m_value = other.m_value;
        }
        public CoreSymbol(uint crc)
        {
            m_value = crc;
        }
        public CoreSymbol(Enum value)
        {
            Set(value);
        }
        public virtual void Set(string value)
        {
            m_value = CoreCRC.GenerateCRC(value);
        }
        public virtual void Set(Enum value)
        {
            // Convert.ToUInt32 throws OverflowException for an enum member whose value is
            // negative, e.g. -1.
            m_value = Convert.ToUInt32(value);

            m_evalue = value;
        }

        public override int GetHashCode()
        {
            // Reinterprets the key as an int; in an unchecked context 0xFFFFFFFF becomes -1, and
            // callers that hold such ints cast them back to uint to compare.
            return (int)m_value;
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            if (obj is string)
            {
                return this.Equals(obj as string);
            }
            if (obj is Enum)
            {
                return this.Equals(obj as Enum);
            }

            return this.Equals(obj as CoreSymbol);
        }
        public virtual bool Equals(string other)
        {
            // A null argument throws NullReferenceException at other.ToString().
            return m_value == CoreCRC.GenerateCRC(other.ToString());
        }
        public bool Equals(Enum other)
        {
            return m_value == Convert.ToUInt32(other);
        }
        public bool Equals(CoreSymbol other)
        {
            if (other == null)
            {
                return false;
            }

            // Only the numbers are compared, so a CoreSymbolName and a plain CoreSymbol with the
            // same key are equal here, unlike in Equals(object).
            return other.m_value == m_value;
        }


        public static implicit operator CoreSymbol(string value)
        {
            return new CoreSymbol(value);
        }
        public static implicit operator int(CoreSymbol sym)
        {
            return (int)sym.m_value;
        }
    }

    public class CoreSymbolName : CoreSymbol
    {
        public const int capacityDefault = 32;

        // string(name) and uint(crc) 
        public StringBuilder m_name = new StringBuilder(capacityDefault);

        public CoreSymbolName()
        {
            m_value = 0;
            m_name.Length = 0;
        }
        public CoreSymbolName(string value)
        {
            Set(value);
        }
        public CoreSymbolName(CoreSymbol other)
        {
            m_value = other.m_value;
            m_name.Length = 0;
            // The name text comes from other.ToString(), so only a CoreSymbolName source carries
            // its own name across.
            m_name.Append(other.ToString());
        }
        public CoreSymbolName(uint crc)
        {
            // The name stays empty, so ToString returns an empty string.
            m_value = crc;
        }
        public CoreSymbolName(Enum value)
        {
            Set(value);
        }
        public override void Set(string value)
        {
            base.Set(value);

            m_name.Length = 0;
            m_name.Append(value);
        }
        public override void Set(Enum value)
        {
            base.Set(value);

            m_name.Length = 0;
            // StringBuilder.Append(object) calls the enum's ToString, storing the member name,
            // e.g. "Red", while m_value holds its number.
            m_name.Append(value);
        }
        public override string ToString()
        {
            return m_name.ToString();
        }
        public override bool Equals(string other)
        {
            return m_value == CoreCRC.GenerateCRC(other);
        }

        public static implicit operator CoreSymbolName(string value)
        {
            return new CoreSymbolName(value);
        }
        public static implicit operator string(CoreSymbolName symbol)
        {
            // A null symbol throws NullReferenceException.
            return symbol.ToString();
        }
        public static implicit operator CoreSymbolName(Enum value)
        {
            return new CoreSymbolName(value);
        }

    }
}
