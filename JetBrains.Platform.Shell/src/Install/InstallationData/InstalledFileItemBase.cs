/*
 * Models an installed file entry identified only by its target name, with equality, hashing and
 * ordering all based on that name. The parameterless constructor leaves the name null, so
 * AssertValid is where a complete entry gets checked.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Application.Install.InstallationData
{
  public class InstalledFileItemBase : IEquatable<InstalledFileItemBase>, IComparable<InstalledFileItemBase>
  {
    public InstalledFileItemBase()
    {
    }

    public InstalledFileItemBase([NotNull] string sTargetName)
    {
      if (sTargetName == null)
        throw new ArgumentNullException("sTargetName");

      TargetName = sTargetName;
    }

    #region Data

    /// <summary>
    /// The name of a file which appears in the host system
    /// </summary>
    [CanBeNull]
    public string TargetName { get; set; }

    #endregion

    #region Helpers

    /// <summary>
    /// Static object.Equals treats two nulls as equal and a single null as unequal before it calls
    /// the virtual Equals.
    /// </summary>
    public static bool operator ==(InstalledFileItemBase left, InstalledFileItemBase right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(InstalledFileItemBase left, InstalledFileItemBase right)
    {
      return !Equals(left, right);
    }

    #endregion
    
    public virtual void AssertValid()
    {
      if (TargetName == null)
        throw new InvalidOperationException("The target name must not be Null.");
      // Rejecting "?" and "*" keeps the name a literal file name.
      if (TargetName.IndexOfAny(new[] {'?', '*'}) >= 0)
        throw new InvalidOperationException("The target name must not contain wildcards.");
    }

    #region Overrides

    /// <summary>
    /// Requires the exact runtime type InstalledFileItemBase, so an instance of a derived class
    /// passed here is never equal through this override.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != typeof (InstalledFileItemBase)) return false;
      return Equals((InstalledFileItemBase) obj);
    }

    /// <summary>
    /// A null name hashes the same as an empty one.
    /// </summary>
    public override int GetHashCode()
    {
      return (TargetName ?? "").GetHashCode();
    }

    /// <summary>
    /// Orders by target name using the current culture's string comparison, with a null name
    /// sorting as empty; a null other throws a NullReferenceException.
    /// </summary>
    int IComparable<InstalledFileItemBase>.CompareTo(InstalledFileItemBase other)
    {
      var targetCmp = (TargetName ?? "").CompareTo(other.TargetName ?? "");
      if (targetCmp != 0)
        return targetCmp;
      return 0;
    }

    #endregion

    #region IEquatable<InstalledFileItemBase> Members

    public bool Equals(InstalledFileItemBase other)
    {
      if (ReferenceEquals(null, other))
      {
        return false;
      }
      if (ReferenceEquals(this, other))
      {
        return true;
      }
      // Names are compared with ordinal, case-sensitive string equality, and two null names count
      // as equal.
      return Equals(other.TargetName, TargetName);
    }

    #endregion
  }
}
