/*
 * Builds icon identifiers for shell file-type icons, keyed by a lowercase extension with a leading
 * dot plus an icon size. The two Create overloads turn a path or a bare extension into that form.
 * The ShellFileIconId constructor rejects any other form, so ids that differ only in case or in
 * the leading dot end up equal. Equality, ordering and hashing all work on the normalized
 * extension and size pair.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public static class ShellFileIcon
  {
    [NotNull]
    public static IconId Create([NotNull] FileSystemPath path, ShellFileIconId.IconSize iconsize = ShellFileIconId.IconSize.SmallIcon)
    {
      if (path.IsNullOrEmpty())
        throw new ArgumentNullException("path");
      
      // Lowercasing here is required, because the constructor throws on any upper-case character.
      return new ShellFileIconId(path.ExtensionWithDot.ToLowerInvariant(), iconsize);
    }

    [NotNull]
    public static IconId Create([NotNull] string extension, ShellFileIconId.IconSize iconsize = ShellFileIconId.IconSize.SmallIcon)
    {
      if (StringUtil.IsEmpty(extension))
        throw new ArgumentNullException("extension");

      extension = extension.ToLowerInvariant();
      // For example "TXT" becomes ".txt", and ".Cs" becomes ".cs".
      if (extension[0] != '.') 
        extension = '.' + extension;

      return new ShellFileIconId(extension, iconsize);
    }
  }

  public class ShellFileIconId : IconId
  {
    public readonly string ExtensionWithDot;
    public readonly IconSize Size;

    public enum IconSize
    {
      LargeIcon,
      SmallIcon,
    }

    /// <summary>
    /// The constructor is internal, so code outside the assembly obtains ids through
    /// ShellFileIcon.Create, which normalizes the input first.
    /// </summary>
    internal ShellFileIconId([NotNull] string extensionWithDot, IconSize size)
    {
      if (StringUtil.IsEmpty(extensionWithDot))
        throw new ArgumentNullException("extensionWithDot");

      if (extensionWithDot[0] != '.')
        throw new ArgumentOutOfRangeException("extensionWithDot", extensionWithDot, "The extension-with-dot must begin with a dot.");

      for (int i = 0; i < extensionWithDot.Length; i++)
        if(char.IsUpper(extensionWithDot, i)) 
          throw new ArgumentOutOfRangeException("extensionWithDot", extensionWithDot, "The extension-with-dot must be in lower case.");

      ExtensionWithDot = extensionWithDot;
      Size = size;
    }

    public override int CompareTo(IconId otherRaw)
    {
      var other = otherRaw as ShellFileIconId;
      // Ids of different IconId types are ordered by their type names using ordinal comparison. A
      // null argument is compared as an empty name, so this id sorts after null.
      if (other == null)
        return string.Compare(GetType().Name, otherRaw != null ? otherRaw.GetType().Name : "", StringComparison.Ordinal);

      int c = string.CompareOrdinal(ExtensionWithDot, other.ExtensionWithDot);
      if (c != 0) return c;

      // For the same extension, LargeIcon (0) sorts before SmallIcon (1).
      return ((int)Size).CompareTo((int)other.Size);
    }

    public override bool Equals(IconId otherRaw)
    {
      if (ReferenceEquals(null, otherRaw)) return false;
      if (ReferenceEquals(this, otherRaw)) return true;

      var other = otherRaw as ShellFileIconId;
      if (other == null) return false;

      return ExtensionWithDot == other.ExtensionWithDot && Size == other.Size;
    }

    protected override int GetHashCodeCore()
    {
      // LargeIcon contributes 0 to the hash and SmallIcon contributes 239, so the two sizes of one
      // extension usually hash differently.
      return ExtensionWithDot.GetHashCode() ^ (int)Size*239;
    }

    protected override string ToStringCore()
    {
      // For example ".cs" gives "ShellFile(.cs)s" for the small size and "ShellFile(.cs)L" for the
      // large size.
      return string.Format("ShellFile({0}){1}", ExtensionWithDot, Size == IconSize.SmallIcon ? 's' : 'L');
    }
  }
}
