/*
 * Identifies one icon by its index inside a compiled icon pack resource, carrying a name used for
 * display and sorting.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.UI.Icons.CompiledIcons
{
  public class CompiledIconId : IconId
  {
    public readonly Int32  IconIndex;
    public readonly String IconName;
    [NotNull] public readonly CompiledIconPackIdentity IconPack;

    public CompiledIconId([NotNull] String sIconPackResourceName, Int32 nIconInPack, [NotNull] String sIconName)
    {
      if (sIconPackResourceName == null) throw new ArgumentNullException("sIconPackResourceName");
      if (sIconName             == null) throw new ArgumentNullException("sIconName");

      this.IconPack  = CompiledIconPackIdentity.Create(sIconPackResourceName);
      this.IconIndex = nIconInPack;
      this.IconName  = sIconName;
    }

    #region overrides

    public override int CompareTo(IconId otherRaw)
    {
      var other = otherRaw as CompiledIconId;
      // Other IconId types are ordered by ordinal type name. Among compiled ids, order follows
      // IconName, ignoring case under invariant culture rules, and disregards pack and index.
      if (other == null)
        return string.Compare(this.GetType().Name, (otherRaw != null) ? otherRaw.GetType().Name : "", StringComparison.Ordinal);
      return String.Compare(this.IconName, other.IconName, StringComparison.InvariantCultureIgnoreCase);
    }

    public override bool Equals(IconId otherRaw)
    {
      if (ReferenceEquals(null, otherRaw))
        return false;
      if (ReferenceEquals(this, otherRaw))
        return true;
      var other = otherRaw as CompiledIconId;
      if (other == null)
        return false;
      // Equality and hashing use pack and index but not the name. Equality requires the very same
      // IconPack instance, not merely an equal one.
      return ReferenceEquals(this.IconPack, other.IconPack) && this.IconIndex == other.IconIndex;
    }

    protected override int GetHashCodeCore()
    {
      return this.IconPack.GetHashCode() ^ this.IconIndex;
    }

    protected override string ToStringCore()
    {
      return this.IconName;
    }

    #endregion
  }
}
