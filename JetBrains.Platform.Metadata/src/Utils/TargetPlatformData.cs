/*
 * Holds a target platform identifier and version pair along with an emptiness flag. Write and Read
 * serialize it as two consecutive BinaryWriter strings, and WriteEmpty writes the same layout with
 * two empty strings. The parameterless constructor marks an instance as empty until Read loads two
 * non-empty values.
 */
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{
  public class TargetPlatformData
  {
    private bool myIsEmpty;

    public TargetPlatformData([NotNull] string targetPlatformIdentifier, [NotNull] string targetPlatformVersion)
    {
      TargetPlatformIdentifier = targetPlatformIdentifier;
      TargetPlatformVersion = targetPlatformVersion;
      myIsEmpty = false;
    }

    public TargetPlatformData()
    {
      myIsEmpty = true;
    }

    [NotNull]
    public string TargetPlatformIdentifier { get; private set; }

    [NotNull]
    public string TargetPlatformVersion { get; private set; }

    /// <summary>
    /// Writes the identifier and then the version, the same order Read expects.
    /// </summary>
    public void Write(BinaryWriter writer)
    {
      writer.Write(TargetPlatformIdentifier);
      writer.Write(TargetPlatformVersion);
    }

    /// <summary>
    /// Both properties are replaced by whatever was read. The empty flag is only cleared, and only
    /// when both strings are non-empty.
    /// </summary>
    public void Read(BinaryReader reader)
    {
      TargetPlatformIdentifier = reader.ReadString();
      TargetPlatformVersion = reader.ReadString();

      if (!StringUtil.IsEmpty(TargetPlatformIdentifier) && !StringUtil.IsEmpty(TargetPlatformVersion))
        myIsEmpty = false;
    }

    public bool IsEmpty
    {
      get { return myIsEmpty; }
    }

    public static void WriteEmpty(BinaryWriter writer)
    {
      writer.Write(string.Empty);
      writer.Write(string.Empty);
    }
  }
}
