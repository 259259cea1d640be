using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// A resource embedded in an assembly file: a 4-byte length and the bytes, at a file offset in
  /// the image's resources (ECMA-335 II.24.2.4).
  /// </summary>
  public sealed class EmbeddedManifestResourceDisposition : IManifestResourceDisposition
  {
    private readonly string myResourceName;
    private readonly FileSystemPath myAssemblyPath;
    private readonly long myOffset;

    public EmbeddedManifestResourceDisposition([NotNull] string resourceName, [NotNull] FileSystemPath assemblyPath, long offset)
    {
      myResourceName = resourceName;
      myAssemblyPath = assemblyPath;
      myOffset = offset;
    }

    public string ResourceName
    {
      get { return myResourceName; }
    }

    /// <summary>The resource's bytes; disposing the stream closes the file.</summary>
    public Stream CreateResourceReader()
    {
      Stream file = myAssemblyPath.OpenFileForReading();
      file.Position = myOffset;
      var length = new BinaryReader(file).ReadUInt32();
      return new SubStream(file, length);
    }
  }
}
