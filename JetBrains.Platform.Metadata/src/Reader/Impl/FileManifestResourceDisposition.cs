/*
 * Describes a manifest resource kept in a separate file by pairing the resource name with the file
 * path. Each CreateResourceReader call opens the path again for reading. Equality and the hash
 * code combine the name, compared ordinally, with the path.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Provides access to Assembly manifest resources residing in a file.
  /// </summary>
  public sealed class FileManifestResourceDisposition : IManifestResourceDisposition
  {
    private readonly string myResourceName;
    private readonly FileSystemPath myPath;

    public FileManifestResourceDisposition([NotNull] string resourceName, [NotNull] FileSystemPath path)
    {
      if (resourceName == null)
      {
        throw new ArgumentNullException("resourceName");
      }

      if (path == null)
      {
        throw new ArgumentNullException("path");
      }

      myResourceName = resourceName;
      myPath = path;
    }

    public string ResourceName
    {
      get { return myResourceName; }
    }

    /// <summary>
    /// A new stream is opened on every call, so separate readers do not share a position.
    /// </summary>
    public Stream CreateResourceReader()
    {
      return myPath.OpenFileForReading();
    }

    private bool Equals(FileManifestResourceDisposition other)
    {
      if (other == null)
      {
        return false;
      }

      return string.Equals(myResourceName, other.myResourceName) && Equals(myPath, other.myPath);
    }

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

      return Equals(obj as FileManifestResourceDisposition);
    }

    public override int GetHashCode()
    {
      // Multiplying by 397 before the XOR keeps the two hashes from cancelling when they are
      // equal; the constructor guarantees neither part is null.
      return (myResourceName.GetHashCode() * 397) ^ myPath.GetHashCode();
    }
  }
}
