/*
 * Routes each input to the ImmutableArray<T> constructor that matches its static type. Collection
 * inputs size the array from Count and throw ArgumentException if enumeration yields a different
 * number. Plain enumerables are copied with ToArray.
 */
namespace JetBrains.dataStructures
{
  using System.Collections.Generic;

  /// <summary>
  /// Does nothing useful except of static extension-methods for collection types
  /// to produce ImmutableArray-s.
  /// </summary>
  public static class ImmutableArray
  {
    public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> enumerable)
    {
      return Create(enumerable);
    }

    public static ImmutableArray<T> ToImmutableArray<T>(this ICollection<T> enumerable)
    {
      return Create(enumerable);
    }

    public static ImmutableArray<T> ToImmutableArray<T>(this IReadOnlyCollection<T> enumerable)
    {
      return Create(enumerable);
    }

    public static ImmutableArray<T> Create<T> (IEnumerable<T> enumerable)
    {
      return new ImmutableArray<T>(enumerable);
    }

    public static ImmutableArray<T> Create<T> (ICollection<T> col)
    {
      return new ImmutableArray<T>(col);
    }

    public static ImmutableArray<T> Create<T>(IReadOnlyCollection<T> col)
    {
      return new ImmutableArray<T>(col);
    }

    public static ImmutableArray<T> FromArguments<T>(params T[] array)
    {
      // An array implements both ICollection<T> and IReadOnlyCollection<T>, so an uncast
      // Create(array) would be ambiguous; the cast picks the counted path.
      return Create((ICollection<T>) array);
    }
  }
}
