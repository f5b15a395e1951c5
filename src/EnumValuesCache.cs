/*
 * Builds, once per instance, an array pairing each name of enum T with its value, and exposes it
 * as an indexed, counted, enumerable read-only list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Caches the names and values of a particular enum.
/// </summary>
public sealed class EnumValuesCache<T> : IEnumerable<EnumValuesCache<T>.Elem<T>>, 
  IReadOnlyList<EnumValuesCache<T>.Elem<T>> where T : struct, IConvertible {
  public struct Elem<U> where U : struct, IConvertible {
    public string name;
    public U value;
  }

  readonly Elem<T>[] elems;

  public Elem<T> this[int i] {
    get {
      return elems[i];
    } 
  }

  public int Count {
    get {
      return elems.Length;
    }
  }

  public EnumValuesCache() {
    if (!typeof(T).IsEnum) {
      throw new ArgumentException("T must be an enumerated type");
    }
    var names = Enum.GetNames(typeof(T));
    var values = (T[])Enum.GetValues(typeof(T));

    elems = new Elem<T>[values.Length];
    // Enum.GetNames and Enum.GetValues return entries in the same order, sorted by underlying
    // value, so names[i] belongs with values[i].
    for (int i = 0; i < values.Length; i++) {
      elems[i].name = names[i];
      elems[i].value = values[i];
    }
  }

  public IEnumerator<Elem<T>> GetEnumerator() {
    for (int i = 0; i < Count; i++) {
      yield return elems[i];
    }
  }

  /// <summary>
  /// Hands out the backing array itself rather than a copy.
  /// </summary>
  public IReadOnlyList<Elem<T>> GetListRo() {
    return elems;
  }

  IEnumerator IEnumerable.GetEnumerator() {
    return GetEnumerator();
  }
}
