/*
 * Holds a fixed list of symbol names in three parallel arrays: the CoreSymbol keys, copies of the
 * names, and optional display names. Init builds them. After that, callers can read the key at an
 * index, pick which list to display, or map a key passed as an int back to its index or name. Keys
 * travel as int so they fit int fields, and lookups cast them back to uint to compare.
 */
namespace LansaLix
{
    public class CoreSymbolNameList
    {
        public const int invalidIndex = -1;

        protected CoreSymbol[] mSymbolList = null;
        protected string[] mSymbolNameList = null;
        protected string[] mDisplayNameList = null;

        public int Length
        {
            get { return mSymbolList == null ? 0 : mSymbolList.Length; }
            set { }
        }
        public bool IsEmpty
        {
            get { return Length == 0; }
            set { }
        }
        
        public void Init(string[] symbolNames, string[] displayNames = null)
        {
            // Null or empty input returns without touching the lists, so the contents of an
            // earlier Init stay in place.
            if ((symbolNames != null) && (symbolNames.Length > 0))
            {
                mSymbolList = new CoreSymbol[symbolNames.Length];
                mSymbolNameList = new string[symbolNames.Length];

                for (int i = 0; i < symbolNames.Length; ++i)
                {
                    mSymbolList[i] = new CoreSymbol(symbolNames[i]);
                    // string.Copy throws ArgumentNullException on a null element.
                    mSymbolNameList[i] = string.Copy(symbolNames[i]);
                }

                mDisplayNameList = null;
                if (displayNames != null)
                {
                    // Its length follows displayNames, which need not match symbolNames.
                    mDisplayNameList = new string[displayNames.Length];
                    for (int i = 0; i < displayNames.Length; ++i)
                    {
                        mDisplayNameList[i] = string.Copy(displayNames[i]);
                    }

                }
            }

        }
        public int GetSymbolHashCode(int index)
        {
            if ((mSymbolList != null) && (CoreUtil.INRANGE(index, 0, mSymbolList.Length) == true))
            {
                return (int)mSymbolList[index].m_value;
            }

            // 0 also comes back for a null list or an index outside the range.
            return 0;
        }

        /// <returns>DisplayList over SymbolNameList, null if both are null</returns>
        public string[] GetSymbolDisplayList()
        {
            if (mDisplayNameList != null)
            {
                return mDisplayNameList;
            }

            return mSymbolNameList;
        }
        public int FindSymbolHashCodeListIndex(int querySymbolHashCode)
        {
            if (mSymbolList != null)
            {
                for (int i = 0; i < mSymbolList.Length; ++i)
                {
                    // The cast reverses the int cast in GetSymbolHashCode, e.g. key 4000000000
                    // returns from -294967296 unchanged; the first matching index wins.
                    uint key = (uint)querySymbolHashCode;
                    if (mSymbolList[i].m_value == key)
                    {
                        return i;
                    }

                }
            }

            return invalidIndex;
        }
        public string FindSymbolHashCodeName(int querySymbolHashCode)
        {
            int index = FindSymbolHashCodeListIndex(querySymbolHashCode);
            if (index != invalidIndex)
            {
                // Returns the stored symbol name, never the display name.
                return mSymbolNameList[index];
            }

            return string.Empty;
        }
    }
}
