/*
 * Wraps metadata access taken from a provider in a disposable cookie, so that disposing it hands
 * the access back to its provider.
 */
using System;

using JetBrains.Annotations;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Util;

namespace JetBrains.Metadata.Access
{
  public class MetadataAccessCookie : IDisposable
  {
    [CanBeNull]
    private readonly IMetadataAccess myMetadataAccess;

    internal MetadataAccessCookie([CanBeNull] IMetadataAccess metadataAccess)
    {
      myMetadataAccess = metadataAccess;
    }

    [CanBeNull]
    public IMetadataAccess MetadataAccess
    {
      get { return myMetadataAccess; }
    }

    /// <summary>
    /// Gives the access back to the provider that created it; when there is no access, nothing
    /// happens.
    /// </summary>
    public void Dispose()
    {
      if (myMetadataAccess != null)
        myMetadataAccess.MetadataProvider.DisposeMetadataAccess(myMetadataAccess);
    }
  }
  public static class MetadataProviderEx
  {
    [NotNull]
    public static MetadataAccessCookie GetFromFileDisposable([NotNull] this IMetadataProvider provider, [NotNull] FileSystemPath path)
    {
      if (provider == null)
        throw new ArgumentNullException("provider");
      // The cookie is created even when no access is obtained, so callers must check
      // MetadataAccess for null.
      return new MetadataAccessCookie(provider.TryGetFromFile(path));
    }
  }
  public static class MetadataProviderFactory
  {
    /// <summary>
    /// Marked volatile so that other threads see a replacement provider without locking.
    /// </summary>
    public static volatile IMetadataProvider DefaultProvider = ILReaderMetadataProvider.Instance;
  }

}
