/*
 * Typed, non-empty string keys that name properties and signals. Two ids are equal when they have
 * the same TValue and the same string, because Equals(object) first casts to PropertyId<TValue>.
 * Implicit conversions turn strings into ids and back, with null mapping to null.
 */
using System;

using JetBrains.Annotations;
using System.Diagnostics;

namespace JetBrains.DataFlow
{
  [Serializable, DebuggerStepThrough]
  public abstract class PropertyId
  {
    [NotNull] public abstract string Id { get; }

    public static PropertyId<TValue> Create<TValue>([NotNull] string id)
    {
      return new PropertyId<TValue>(id);
    }
  }

  [Serializable, DebuggerStepThrough]
  public class PropertyId<TValue> : PropertyId, IEquatable<PropertyId<TValue>>
  {
    [NotNull] private readonly string myId;

    public PropertyId([NotNull] string id)
    {
      if (id == null) throw new ArgumentNullException("id");
      // An empty id is rejected, so converting "" implicitly to an id throws.
      if (id.Length == 0) throw new ArgumentException("The ID must not be empty.", "id");
      myId = id;
    }

    public override bool Equals([CanBeNull] object obj)
    {
      if (ReferenceEquals(this, obj)) return true;
      // An id of a different TValue with the same string fails the cast, becomes null and compares
      // unequal.
      return Equals(obj as PropertyId<TValue>);
    }

    public override int GetHashCode()
    {
      // Mixes the type's hash with the string's hash. Equal ids share both, so their hashes agree
      // with Equals.
      return typeof (TValue).GetHashCode()*17 + myId.GetHashCode();
    }

    public override string ToString()
    {
      return typeof (TValue).Name + "::" + Id;
    }

    [NotNull]
    public override string Id
    {
      get { return myId; }
    }

    public bool Equals([CanBeNull] PropertyId<TValue> propertyId)
    {
      if (propertyId == null) return false;
      return Equals(myId, propertyId.myId);
    }

    [CanBeNull]
    public static implicit operator string([CanBeNull] PropertyId<TValue> propid)
    {
      if (propid == null) return null;
      return propid.Id;
    }

    [CanBeNull]
    public static implicit operator PropertyId<TValue>([CanBeNull] string text)
    {
      if (text == null) return null;
      // Each conversion creates a new instance, which works because equality is by value.
      return new PropertyId<TValue>(text);
    }
  }
}
