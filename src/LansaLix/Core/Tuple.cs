/*
 * Provides an immutable pair whose equality, hashing and text come from its two items, plus a
 * static helper that builds tuples with type inference. Equals and GetHashCode both use the
 * default equality comparers for T1 and T2, so pairs that match item by item also hash alike and
 * can serve as dictionary keys.
 */
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using LansaLix;
using System;
using UnityEngine.EventSystems;
using System.Diagnostics;
using LansaLix.Logging;
using Logger = LansaLix.Logging.Log;
using LansaLix.Loading;
using Object = UnityEngine.Object;
using System.Globalization;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Random = UnityEngine.Random;
using UnityEngine.Networking;
using Unity.Mathematics;
using Debug = System.Diagnostics.Debug;

namespace LansaLix.Core
{
    using UnityEngine.AddressableAssets;

    [DebuggerDisplay("Item1={Item1};Item2={Item2}")]
    public class Tuple<T1, T2> : IFormattable
    {
        public T1 Item1 { get; private set; }
        public T2 Item2 { get; private set; }
        /// <summary>
        /// Cached once per closed generic type and shared by Equals and GetHashCode, which keeps
        /// the two consistent.
        /// </summary>
        private static readonly IEqualityComparer<T1> Item1Comparer = EqualityComparer<T1>.Default;
        private static readonly IEqualityComparer<T2> Item2Comparer = EqualityComparer<T2>.Default;

        public Tuple(T1 item1, T2 item2)
        {
            this.Item1 = item1;
            this.Item2 = item2;
        }

        public override int GetHashCode()
        {
            // A null item adds nothing, so (null, null) hashes to 0 and (null, b) hashes to b's
            // own hash.
            int hc = 0;
            if( this.Item1 != null )
            {
                hc = Tuple<T1, T2>.Item1Comparer.GetHashCode(this.Item1);
            }
            if( this.Item2 != null )
            {
                // Shifting Item1's hash before the XOR keeps swapped pairs apart: hashes 5 and 1
                // give (5<<3)^1 = 41, while 1 and 5 give 8^5 = 13.
                hc = (hc << 3) ^ Tuple<T1, T2>.Item2Comparer.GetHashCode(this.Item2);
            }
            return hc;
        }

        public override bool Equals(object obj)
        {
            // Null, or any object that isn't this tuple type, is unequal.
            Tuple<T1, T2> objAsTuple = obj as Tuple<T1, T2>;
            if( objAsTuple == null )
            {
                return false;
            }
            return Tuple<T1, T2>.Item1Comparer.Equals(this.Item1, objAsTuple.Item1)
                   && Tuple<T1, T2>.Item2Comparer.Equals(this.Item2, objAsTuple.Item2);
        }

        public override string ToString()
        {
            return this.ToString(null, CultureInfo.CurrentCulture);
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            // format is a composite format string where {0} is Item1 and {1} is Item2; when null
            // it becomes "{0},{1}", so (3, "a") gives "3,a".
            return String.Format(formatProvider, format ?? "{0},{1}", this.Item1, this.Item2);
        }
    }
    internal static class Tuple
    {
        public static Tuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2) => new(item1, item2);
        public static Tuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3) => new(item1, item2, item3);
    }
}
