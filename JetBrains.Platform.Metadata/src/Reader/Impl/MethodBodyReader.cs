/*
 * Reads method bodies from an assembly image on demand. Construction opens the image or takes a
 * caller's stream and builds an IL body accessor over it. GetMethodBody then looks a method up by
 * its metadata token and wraps the decoded IL together with the method and assembly. Failures in
 * either step are rethrown as MetadataReaderException naming the assembly location. Dispose closes
 * only resources registered in the disposables list.
 */
using System;
using System.IO;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils.PE;

namespace JetBrains.Metadata.Reader.Impl
{
  #region MethodBodyReader class

  internal class MethodBodyReader : IMethodBodyReader
  {
    #region Fields

    readonly MetadataAssembly myAssembly;
    /// <summary>
    /// Holds what Dispose releases. Only the file stream opened by the path-based constructor is
    /// added to it, so a stream passed to the two-argument constructor stays owned by the caller.
    /// </summary>
    readonly Disposables myDisposables = new Disposables("MethodBodyReader");
    readonly IL.ILMethodBodyAccess myBodyAccess;
    /// <summary>
    /// Stream, used for reading assembly file
    /// </summary>
    private readonly Stream myImage;

    #endregion

    #region Construction

    /// <summary>
    /// Runs before the FileStream is opened, so a missing or empty location fails an assertion
    /// naming the path instead of a file-open error.
    /// </summary>
    private static string CheckedGetAssemblyLocation(IMetadataAssembly assembly)
    {
      string filePath = (string) assembly.Location;
      Assertion.Assert(
        !String.IsNullOrEmpty(filePath),
        "Image file for assembly {0} can't null or empty",
        new object[] { filePath });
      Assertion.Assert(File.Exists(filePath), "Image file {0} doesn't exist", new object[] { filePath });
      return filePath;
    }

    /// <summary>
    /// Creates MethodBodyReader for specified assembly
    /// </summary>
    /// <param name="assembly">Assembly</param>
    public MethodBodyReader(MetadataAssembly assembly)
      : this(assembly, new FileStream(CheckedGetAssemblyLocation(assembly), FileMode.Open, FileAccess.Read))
    {
      // This runs after the two-argument constructor has stored the stream in myImage, which is
      // why registration for disposal happens here rather than earlier.
      myDisposables.Add(myImage);
    }

    /// <summary>
    /// Creates MethodBodyReader for specified assembly
    /// </summary>
    /// <param name="assembly">Assembly</param>
    /// <param name="image">Image</param>
    public MethodBodyReader(MetadataAssembly assembly, Stream image)
    {
      myAssembly = assembly;
      myImage = image;

      myAssembly = assembly;
      try
      {
        // The accessor builds a PE file view over the stream at construction. A malformed image
        // therefore fails here, and the error is wrapped with the assembly location.
        myBodyAccess = new IL.ILMethodBodyAccess(myImage, myAssembly.MetadataAccess);
      }
      catch (Exception ex)
      {
        throw new MetadataReaderException(
          "Can't open image file " + assembly.Location + " for method body reading", ex);
      }
    }

    #endregion // Construction

    #region IDisposable Members

    /// <summary>
    /// Releases MethodBodyReader
    /// </summary>
    public void Dispose()
    {
      myDisposables.Dispose();
    }

    #endregion // IDisposable Members

    #region IMethodBodyReader members

    /// <summary>
    /// Gets method body
    /// </summary>
    /// <param name="method">Method to get body</param>
    /// <returns>Body of specified method. Null, if method hasn't body</returns>
    public IMethodBody GetMethodBody(IMetadataMethod method)
    {
      IL.ILMethodBody body;

      try
      {
        // Null comes back when the method has no code RVA or the RVA maps to no file offset, as
        // with abstract or extern methods.
        body = myBodyAccess.GetMethodBody(method.Token);
      }
      catch (Exception ex)
      {
        throw new MetadataReaderException(String.Format(
          "Can't get method {0} body from image file {1}", method.Token, myAssembly.Location), ex);
      }

      // A null body stays null for the caller, while a found body is paired with the requesting
      // method and this assembly.
      return body != null ? new MethodBody(body, method, myAssembly) : null;
    }

    #endregion // IMethodBodyReader members
  }

  #endregion // MethodBodyReader class
}
