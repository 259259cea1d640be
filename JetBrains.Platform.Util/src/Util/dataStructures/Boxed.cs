/*
 * Boxed<T> holds a T in a mutable reference so it can be shared and replaced in place, with
 * equality and hashing based on the wrapped Value. The static Boxed class adds null-aware compare
 * and equality helpers for wrapped structs. It also has a reflection helper that finds T in a
 * closed Boxed<T> type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util.dataStructures
{
  public class Boxed<T> : IEquatable<Boxed<T>>
  {
    [CanBeNull] public T Value;

    public Boxed(T value)
    {
      Value = value;
    }

    /// <summary>
    /// Delegates to object.Equals: two null references are equal, a null and a non-null are not,
    /// and otherwise the instance Equals decides.
    /// </summary>
    public static bool operator ==(Boxed<T> left, Boxed<T> right)
    {
      return Equals(left, right);
    }

    /// <summary>
    /// Unwrapping a null Boxed&lt;T&gt; reference throws NullReferenceException.
    /// </summary>
    public static explicit operator T(Boxed<T> value)
    {
      return value.Value;
    }

    public static explicit operator Boxed<T>(T value)
    {
      return new Boxed<T>(value);
    }

    public static bool operator !=(Boxed<T> left, Boxed<T> right)
    {
      return !Equals(left, right);
    }

    /// <summary>
    /// Besides another Boxed&lt;T&gt;, a bare T also matches. For example, new
    /// Boxed&lt;int&gt;(5).Equals(5) is true because the boxed 5 is compared with Value.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      var boxed = obj as Boxed<T>;
      if (boxed != null)
        return Equals(boxed);

      if (obj is T)
        return Equals(Value, obj);

      return false;
    }

    public override int GetHashCode()
    {
      // A null Value hashes to 0, in line with Equals, which treats two null Values as equal.
      return (Value != null) ? Value.GetHashCode() : 0;
    }

    public override string ToString()
    {
      // A null Value prints as an empty string.
      return (Value != null) ? Value.ToString() : string.Empty;
    }

    // Implement IEquatable to efficiently compare custom Boxed<T> generic type instances:
    public bool Equals(Boxed<T> other)
    {
      if (ReferenceEquals(null, other))
        return false;

      if (ReferenceEquals(this, other))
        return true;

      // A null Value equals only another null Value; otherwise T's own Equals decides.
      if (ReferenceEquals(Value, null))
      {
        return ReferenceEquals(other.Value, null);
      }

      return Value.Equals(other.Value);
    }
  }

  public static class Boxed
  {
    /// <summary>
    /// Orders null before any instance: (null, x) gives -1, (x, null) gives 1 and two nulls give 0.
    /// Otherwise T's default comparer decides.
    /// </summary>
    public static int Compare<T>(Boxed<T> n1, Boxed<T> n2) where T : struct
    {
      if (n1 == (Boxed<T>) null)
      {
        if (n2 == (Boxed<T>) null)
          return 0;

        return -1;
      }

      if (n2 == (Boxed<T>) null)
        return 1;

      // Peform direct comparison to Boxed<T> object's underlying type.
      return Comparer<T>.Default.Compare(n1.Value, n2.Value);
    }

    [ComVisible(true)]
    public static bool Equals<T>(Boxed<T> n1, Boxed<T> n2) where T : struct
    {
      if (n1 == (Boxed<T>) null)
      {
        return n2 == (Boxed<T>) null;
      }

      return n2 != (Boxed<T>) null && EqualityComparer<T>.Default.Equals(n1.Value, n2.Value);
    }

    #region Type Conversion

    /// <summary>
    /// Returns T for a closed Boxed&lt;T&gt;, so typeof(Boxed&lt;int&gt;) gives int. Any other
    /// type, including the open Boxed&lt;&gt;, gives null.
    /// </summary>
    public static Type TryGetUnderlyingType([NotNull] Type boxedtype)
    {
      if (boxedtype == null)
        throw new ArgumentNullException("boxedtype");

      Type underlyingType = null;
      if (boxedtype.IsGenericType && !boxedtype.IsGenericTypeDefinition)
      {
        Type genericTypeDef = boxedtype.GetGenericTypeDefinition();

        if (ReferenceEquals(genericTypeDef, typeof (Boxed<>)))
        {
          underlyingType = boxedtype.GetGenericArguments()[0];
        }
      }
      return underlyingType;
    }

    #endregion
  }
}
