using System.IO;
using JetBrains.Util;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Metadata.Access;
using JetBrains.Annotations;

namespace JetBrains.Metadata.IL
{
  /// <summary>
  /// Accessor of method bodies of specified assembly
  /// </summary>
  public class ILMethodBodyAccess
  {
    /// <summary>
    /// Stream, representing assembly
    /// </summary>
    private readonly Stream myImage;

    /// <summary>
    /// Metadata access object
    /// </summary>
    private readonly IMetadataAccess myMetadata;

    /// <summary>
    /// PE file
    /// </summary>
    private readonly PEFile myPeFile;

    /// <summary>
    /// Initializes new instance of <see cref="ILMethodBodyAccess"/>
    /// </summary>
    /// <param name="image">Stream, representing assembly</param>
    /// <param name="metadata">Metadata</param>
    public ILMethodBodyAccess(Stream image, IMetadataAccess metadata)
    {
      myImage = image;
      myMetadata = metadata;
      // The PE headers are parsed once here, so a stream that is not a valid image fails at
      // construction time.
      myPeFile = new PEFile(new StreamBinaryReader(image, 0));
    }

    [CanBeNull]
    public ILMethodBody GetMethodBody(MetadataToken methodToken)
    {
      // Reads are serialized on the shared stream, because each body reader is positioned at its
      // own offset within the same image.
      lock (myImage)
      {
        var methodRow = myMetadata.GetMethodProperties(methodToken);
        // A zero code RVA marks a method with no body, such as an abstract or extern method, and
        // gives a null result.
        if (methodRow.CodeRVA > 0)
        {
          // The RVA is mapped to a file offset through the section table. A result of zero or less
          // means no section contains it, so null is returned rather than reading from the start
          // of the file.
          var offset = myPeFile.RvaToVa(methodRow.CodeRVA);
          if (offset > 0)
            return ILMethodBody.DecodeMethodBody(myMetadata, new StreamBinaryReader(myImage, offset));
        }

        return null;
      }
    }
  }
}
