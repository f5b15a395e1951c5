/*
 * Extension helpers for collections: printing, counting, random picking and popping,
 * bounds-checked access, stack-style push and pop, searches on read-only lists and spans,
 * dictionaries of lists and list equality. Many helpers come in pairs: one for IEnumerable<T> and
 * one for List<T>. For a List<T> receiver, C# picks the more specific List<T> overload, which
 * reads the Count property instead of calling LINQ Count(). The random helpers pass their RngId on
 * to RandomManager.Range, and the pop helpers remove what they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class IEnumerableUtility
{
    // Mind the capital Print when calling, since Unity might want to offer "string.print" instead of this single "print"
    public static string Print<T>(this IEnumerable<T> list, string divider = ", ")
    {
        // A null sequence prints as an empty string instead of throwing; for example, {1, 2}
        // prints "1, 2".
        if (list == null)
        {
            return "";
        }
        // Null elements are shown as "???" so one missing entry does not hide the others; for
        // example, {"a", null} prints "a, ???".
        return String.Join(divider, list
            .Select(x => x?.ToString() ?? "???").ToArray());
    }
    
    /// <summary>
    /// The string[] overload skips the "???" substitution, and String.Join writes null entries as
    /// empty text.
    /// </summary>
    public static string Print(this string[] list, string divider = ", ")
    {
        return String.Join(divider, list);
    }

    /// <summary>
    /// For a List&lt;T&gt; receiver, this overload binds ahead of LINQ's Count(predicate) and walks
    /// the list directly.
    /// </summary>
    public static int Count<TSource>(this List<TSource> source, Func<TSource, bool> predicate)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        if (predicate == null)
        {
            throw new ArgumentNullException("predicate");
        }

        int count = 0;
        foreach (TSource item in source)
        {
            if (predicate(item))
            {
                // Because of checked, an overflow past int.MaxValue throws OverflowException
                // instead of wrapping to a negative count.
                checked
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// For a sequence that is not a list, Count() and ElementAt each walk it, so it is enumerated
    /// twice.
    /// </summary>
    public static T RandomElement<T>(this IEnumerable<T> list, RngId rngId = RngId.NonDeterministic) => list.ElementAt(RandomManager.Range(0, list.Count(), rngId));
    public static T RandomElement<T>(this List<T> list, RngId rngId = RngId.NonDeterministic)        => list.ElementAt(RandomManager.Range(0, list.Count, rngId));

    /// <summary>
    /// Each call removes the picked element, so repeated calls drain the list without repeats. A
    /// null or empty list returns false with a default value.
    /// </summary>
    public static bool TryPopRandomElement<T>(this IList<T> list, RngId rngId, out T value)
    {
        bool result = false;
        value = default;
        // An IList<T> is not a List<T>, so this call binds to the IEnumerable<T> overload of
        // TryGetRandomIndex.
        if (list.TryGetRandomIndex(rngId, out int index))
        {
            value = list[index];
            list.RemoveAt(index);
            result = true;
        }
        return result;
    }
    
    /// <summary>
    /// The logic matches the IList&lt;T&gt; version, but this one binds to the List&lt;T&gt; index
    /// helper.
    /// </summary>
    public static bool TryPopRandomElement<T>(this List<T> list, RngId rngId, out T value)
    {
        bool result = false;
        value = default;
        if (list.TryGetRandomIndex(rngId, out int index))
        {
            value = list[index];
            list.RemoveAt(index);
            result = true;
        }
        return result;
    }

    /// <summary>
    /// When the sequence is null or empty, the index is left at 0, so callers must check the return
    /// value before using it.
    /// </summary>
    public static bool TryGetRandomIndex<T>(this IEnumerable<T> list, RngId rngId, out int value)
    {
        // The null check comes first, so Count() is never called on a null sequence.
        bool isValid = !list.IsNullOrEmpty();
        value = isValid ? RandomManager.Range(0, list.Count(), rngId) : 0;
        return isValid;
    }

    public static bool TryGetRandomIndex<T>(this List<T> list, RngId rngId, out int value)
    {
        bool isValid = !list.IsNullOrEmpty();
        value = isValid ? RandomManager.Range(0, list.Count, rngId) : 0;
        return isValid;
    }

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> list) => list == null || list.Count() == 0;
    public static bool IsNullOrEmpty<T>(this List<T> list) => list == null || list.Count == 0;

    /// <summary>
    /// The index must be in [0, Count): with 3 items, 2 is true, and 3 and -1 are false.
    /// </summary>
    public static bool HasIndex<T>(this IEnumerable<T> list, int index) => list != null && index >= 0 && index < list.Count();
    public static bool HasIndex<T>(this List<T> list, int index) => list != null && index >= 0 && index < list.Count;

    /// <summary>
    /// Capacity only ever grows here. A smaller request is ignored, which also avoids setting
    /// Capacity below Count, an assignment List&lt;T&gt; rejects.
    /// </summary>
    public static void EnsureCapacity<T>(this List<T> list, int capacity)
    {
        if (list.Capacity < capacity)
        {
            list.Capacity = capacity;
        }
    }

    /// <summary>
    /// The end of the list acts as the stack top, so a pop shifts no elements, and Push adds to
    /// that same end. An empty list returns false.
    /// </summary>
    public static bool TryPop<T>(this List<T> list, out T value)
    {
        bool result = false;
        value = default;
        if( list.Count > 0 )
        {
            int index = list.Count - 1;
            value = list[index];
            list.RemoveAt(index);
            result = true;
        }
        return result;
    }

    // Push - Same as Add
    public static void Push<T>(this List<T> list, T value)
    {
        list.Add(value);
    }

    /// <summary>
    /// A null list or an out-of-range index returns default instead of throwing.
    /// </summary>
    public static T GetValueOrDefault<T>(this List<T> list, int index)
    {
        if (!list.HasIndex(index))
        {
            return default;
        }

        return list[index];
    }

    /// <summary>
    /// The index is clamped rather than rejected: with 3 items, 7 reads index 2 and -4 reads index
    /// 0. A null or empty list returns default.
    /// </summary>
    public static T GetValueInRange<T>(this List<T> list, int index)
    {
        if (list.IsNullOrEmpty())
        {
            return default;
        }

        return list[Mathf.Clamp(index, 0, list.Count - 1)];
    }
    
    /// <summary>
    /// When T is a non-nullable value type, item is never null, so it is always added.
    /// </summary>
    public static bool AddIfNotNull<T>(this List<T> list,T item)
    {
        if (item != null)
        {
            list.Add(item);
            return true;
        }
        return false;
    }
    
    // Use this when your list is full of structs, so you don't have to specify the predicate,
    // or converted into boxed types, which is unusable in generics
    public static int IndexOfValue<T>(this IReadOnlyList<T> list, T item)
    {
        // Returns the index of the first element whose Equals matches, or -1 when there is none.
        int found = -1;
        for(int i = 0; i < list.Count; i++)
        {
            if(list[i].Equals(item))
            {
                found = i;
                break;
            }
        }
        return found;
    }

    public static int IndexOf<T>(this IReadOnlyList<T> list,T item)
        where T : class
    {
        int found = -1;
        // A null item returns -1 without scanning.
        if(item != null)
        {
            for (int i = 0; i < list.Count; i++) {
                // Under a class constraint, == compares references, so two distinct but equal
                // objects do not match.
                if (list[i] == item)
                {
                    found = i;
                    break;
                }
            };
        }
        return found;
    }

    public static int FindIndex<T>(this IReadOnlyList<T> list, Predicate<T> match)
    {
        // Scans from the start and returns the first index the predicate accepts, or -1.
        int found = -1;
        for(int i = 0; i < list.Count; i++)
        {
            if(match(list[i]))
            {
                found = i;
                break;
            }
        }
        return found;
    }

    public static bool Contains<T>(this IReadOnlyList<T> list, T elemToFind)
    {
        for (int i = 0; i < list.Count; i++)
        {
            // The static object.Equals handles nulls on either side, so a null element can be
            // searched for.
            if(Equals(list[i],elemToFind))
            {
                return true;
            }
        }
        return false;
    }
    
    //-------------------------------------

    public static T GetValueInRange<T>(this IReadOnlyList<T> list, int index)
    {
        // Unlike the List<T> overload, which clamps, this one returns default for any out-of-range
        // index.
        T newValue = default;
        if (index >= 0 && index < list.Count)
        {
            newValue = list[index];
        }
        return newValue;
    }

    // for for Memory
    public static bool Contains<T>(this Memory<T> list, T elemToFind) where T : IEquatable<T>
    {
        // The Memory and ReadOnlyMemory overloads forward their span to the ReadOnlySpan scan.
        return list.Span.Contains(elemToFind);
    }

    public static bool Contains<T>(this ReadOnlyMemory<T> list, T elemToFind) where T : IEquatable<T>
    {
        return list.Span.Contains(elemToFind);
    }

    public static bool Contains<T>(this Span<T> list, T elemToFind) where T : IEquatable<T>
    {
        // The cast routes the call to the ReadOnlySpan overload instead of back into this method.
        return ((ReadOnlySpan<T>)list).Contains(elemToFind);
    }

    public static bool Contains<T>(this ReadOnlySpan<T> list, T elemToFind) where T : IEquatable<T>
    {
        for (int i = 0; i < list.Length; i++)
        {
            T elem = list[i];
            // The IEquatable<T> constraint lets this call Equals(T) directly.
            if (elem.Equals(elemToFind))
            {
                return true;
            }
        }
        return false;
    }

    //-------------------------------------
    // Enum util

    public static List<T> GetEnumValues<T>() => Enum.GetValues(typeof(T)).Cast<T>().ToList();

    //-------------------------------------
    // Dictionary util

    public static U GetValueOrDefault<T, U>(this IDictionary<T, U> dict, T key, U defaultValue = default) 
    {
        // Returns the caller's fallback when the key is missing, for example
        // GetValueOrDefault(key, -1).
        if (dict.TryGetValue(key, out U returnValue)) 
        {
            return returnValue;
        }

        return defaultValue;
    }

    public static void Add<KeyType, ItemType>(this IDictionary<KeyType, List<ItemType>> dictionary, KeyType key, ItemType item)
    {
        // A missing key or a null entry gets a fresh list, so Add(k, a) then Add(k, b) leaves [a,
        // b] under k.
        if (!dictionary.ContainsKey(key) || dictionary[key] == null)
        {
            dictionary[key] = new List<ItemType>() { };
        }
        dictionary[key].Add(item);
    }

    public static bool Remove<KeyType, ItemType>(this IDictionary<KeyType, List<ItemType>> dictionary, ItemType item)
    {
        // Only the first occurrence, in the first list in Values order that holds the item, is
        // removed.
        foreach (List<ItemType> i in dictionary.Values)
        {
            if (i.Contains(item))
            {
                return i.Remove(item);
            }
        }
        return false;
    }

    // Use instead of Enumerable.SequenceEquals beause it will box structs when doing comparisons
    public static bool IsEqualList<T>(this IList<T> listA, IList<T> listB)
    {
        // Two nulls count as equal; exactly one null counts as unequal.
        if (listA == null || listB == null)
        {
            return (listA == null && listB == null);
        }

        if (listA.Count != listB.Count) { return false; }
        for (int i = 0; i < listA.Count; i++)
        {
            // Counts are already known to match, so elements are compared pairwise with
            // EqualityComparer<T>.Default.
            if (!EqualityComparer<T>.Default.Equals(listA[i], listB[i]))
            {
                return false;
            }
        }
        return true;
    }

    public static T FirstOrFallback<T>(this IEnumerable<T> source, T fallbackValue)
    {
        // An empty sequence returns fallbackValue instead of throwing as First() would.
        foreach (T item in source) {
            return item;
        }

        return fallbackValue;
    }

    public static void SwapValues<T>(this List<T> list, int indexA, int indexB)
    {
        // When indexA equals indexB, the list is left unchanged.
        T buffer = list[indexA];
        list[indexA] = list[indexB];
        list[indexB] = buffer;
    }

    public static int Sum(this List<int> source)
    {
        // An empty list sums to 0.
        int total = 0;
        foreach(var value in source) {
            total += value;
        }
        return total;
    }
}
