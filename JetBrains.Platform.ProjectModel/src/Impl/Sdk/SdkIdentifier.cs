/*
 * Identifies an SDK by a non-empty name compared case-insensitively under the invariant culture.
 * Equality, hashing and the == and != operators all use that one rule, so instances can serve as
 * dictionary keys. The two static fields give ready-made identifiers for the Windows SDK and the
 * .NET SDK.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Impl.Sdk
{
  public class SdkIdentifier : IEquatable<SdkIdentifier>
  {
    [NotNull]
    private readonly string myIdentifier;
    public static readonly SdkIdentifier WindowsSdk = new SdkIdentifier("WindowsSdk");
    public static readonly SdkIdentifier DotNetSdk = new SdkIdentifier("DotNetSdk");

    public SdkIdentifier([NotNull] string identifier)
    {
      if (identifier == null)
        throw new ArgumentNullException("identifier");
      // Empty names are rejected as well as null, so every instance has a real name to compare and
      // hash.
      if (identifier == string.Empty)
        throw new ArgumentException("empty identifier", "identifier");
      myIdentifier = identifier;
    }
    #region IEquatable<SdkIdentifier> members

    public bool Equals(SdkIdentifier other)
    {
      if (ReferenceEquals(null, other))
      {
        return false;
      }
      if (ReferenceEquals(this, other))
      {
        return true;
      }
      // For example, "windowssdk" equals WindowsSdk, because case is ignored.
      return other.myIdentifier.Equals(myIdentifier, StringComparison.InvariantCultureIgnoreCase);
    }

    #endregion

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
      {
        return false;
      }
      if (ReferenceEquals(this, obj))
      {
        return true;
      }
      // An exact type check, so an instance of a derived class never equals a plain SdkIdentifier.
      if (obj.GetType() != typeof (SdkIdentifier))
      {
        return false;
      }
      return Equals((SdkIdentifier) obj);
    }

    public override int GetHashCode()
    {
      // Uses the same invariant ignore-case comparer as Equals, so identifiers that are equal also
      // get equal hash codes.
      return StringComparer.InvariantCultureIgnoreCase.GetHashCode(myIdentifier);
    }

    public override string ToString()
    {
      return myIdentifier;
    }

    public static bool operator ==(SdkIdentifier left, SdkIdentifier right)
    {
      // Resolves to the static object.Equals, which returns true for two nulls, false for one
      // null, and otherwise calls the overridden Equals.
      return Equals(left, right);
    }

    public static bool operator !=(SdkIdentifier left, SdkIdentifier right)
    {
      return !Equals(left, right);
    }
  }
}
