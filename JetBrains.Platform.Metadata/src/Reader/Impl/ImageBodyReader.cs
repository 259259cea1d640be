/*
 * Reads IL method bodies and field initial data from an assembly's image stream, through an
 * IlImageBodyAccess built over the assembly's metadata. Each reader defines its own lifetime for
 * cleanup, and Dispose terminates it. When the reader opened the file itself, the stream is
 * registered on that lifetime, so termination closes it. Failures while opening the image or
 * reading a body are rethrown as MetadataReaderException with the assembly location in the
 * message.
 */
using System;
using System.IO;
using JetBrains.DataFlow;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary> Reads methodbody from image file. </summary>
  internal class ImageBodyReader : IImageBodyReader
  {
    private readonly IMetadataAssembly myAssembly;

    private readonly IlImageBodyAccess myBodyAccess;

    private readonly LifetimeDefinition myLifetimeDefinition;

    private readonly Stream myImage;

    public ImageBodyReader(IMetadataAssembly assembly)
      : this(assembly, CheckedGetAssemblyLocation(assembly).OpenFileForReading())
    {
      // Only this path-based constructor registers the stream. A stream passed to the other
      // constructor is not disposed through this lifetime.
      myLifetimeDefinition.Lifetime.AddDispose(myImage);
    }

    /// <summary>
    /// Consumer takes reading ownership over the given image.
    /// If further work is to be done concurrently with this reader instance, the image input stream should be thread-safe.
    /// </summary>
    public ImageBodyReader(IMetadataAssembly assembly, Stream image)
    {
      var lifetimeName = "ImageBodyReader:" + assembly.Location;
      myLifetimeDefinition =
        Lifetimes.Define(EternalLifetime.Instance, lifetimeName).EnsureEverTerminated_FreeThreaded(lifetimeName);
      myImage = image;
      myAssembly = assembly;
      try
      {
        myBodyAccess = new IlImageBodyAccess(myImage, myAssembly.MetadataAccess);
      }
      catch (Exception e)
      {
        throw new MetadataReaderException("Can't open image file " + assembly.Location + " for method body reading",
                                          e);
      }
    }

    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    public IMethodBody GetMethodBody(IMetadataMethod method)
    {
      ILMethodBody body;
      try
      {
        body = myBodyAccess.GetMethodBody(method.Token);
      }
      catch (Exception e)
      {
        throw new MetadataReaderException(
          "Can't get method " + method.Token + " body from image file " + myAssembly.Location, e);
      }
      // A null result from the access layer is returned as null instead of being wrapped in a
      // MethodBody.
      if (body == null)
        return null;

      return new MethodBody(body, method, myAssembly);
    }

    public byte[] GetFieldInitialValue(IMetadataField field)
    {
      // Initial data is returned only for a field that has an RVA and whose type is a value class
      // type of positive size. Every other case returns null.
      if (field.InitialValueRva == 0)
        return null;
      IMetadataClassType type = field.Type as IMetadataClassType;
      if (type == null)
        return null;

      if (!MetadataHelpers.IsValueType(type.Type))
        return null;
      int typeSize = MetadataTypeUtil.GetTypeSize(type.Type);
      if (typeSize <= 0)
        return null;

      // The computed type size sets how much data is requested for the field's token.
      return myBodyAccess.GetFieldInitialValue(field.Token, typeSize);
    }

    private static FileSystemPath CheckedGetAssemblyLocation(IMetadataAssembly assembly)
    {
      return assembly.Location;
    }
  }
}
