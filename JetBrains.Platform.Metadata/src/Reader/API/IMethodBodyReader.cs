/*
 * Declares a disposable reader that maps a metadata method to its body, which may be null.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Reader.API
{
  public interface IMethodBodyReader : IDisposable
  {
    [CanBeNull] IMethodBody GetMethodBody(IMetadataMethod method);
  }
}
