/*
 * Abstract base for icon identifiers. It seals object equality, hashing and ToString, and routes
 * each to an abstract member that every subclass must supply.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.UI.Icons
{
  public abstract class IconId : IEquatable<IconId>, IComparable<IconId>
  {
    #region overrides

    public abstract bool Equals(IconId otherRaw);

    public sealed override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      if (!(obj is IconId))
        return false;
      return Equals((IconId)obj);
    }

    protected abstract int GetHashCodeCore();

    public sealed override int GetHashCode()
    {
      return this.GetHashCodeCore();
    }

    #endregion

    #region IComparable<IconId> Members

    public abstract int CompareTo([NotNull] IconId otherRaw);

    #endregion

    public static bool operator ==(IconId left, IconId right)
    {
      // Static object.Equals treats two nulls as equal and a single null as unequal. Otherwise it
      // calls the sealed Equals(object), which reaches Equals(IconId).
      return Equals(left, right);
    }

    public static bool operator !=(IconId left, IconId right)
    {
      return !Equals(left, right);
    }

    public sealed override string ToString()
    {
      return this.ToStringCore();
    }

    protected abstract string ToStringCore();
  }
}
