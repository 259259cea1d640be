/*
 * Resolves no assembly: every request sets the location to null and returns null. The first
 * request for each distinct assembly name is reported to the OnError handler as an
 * InvalidOperationException. A set of names already reported suppresses repeats, so each name is
 * reported once per resolver instance.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Assembly resolver which logs and fails all requests.
  /// </summary>
  public class FailAssemblyResolver : IAssemblyResolver
  {
    [NotNull]
    private readonly OnError myOnError;

    [CanBeNull]
    private readonly string myExceptionMessagePrefix;

    /// <summary>
    /// Add returns false for a name already present, which is what limits reports to one per name.
    /// </summary>
    private readonly JetHashSet<AssemblyNameInfo> myHashReportedErrors = new JetHashSet<AssemblyNameInfo>();

    public FailAssemblyResolver([NotNull] OnError onerror, string prefixExceptionMessage = null)
    {
      if (onerror == null)
      {
        throw new ArgumentNullException("onerror");
      }

      myOnError = onerror;
      myExceptionMessagePrefix = prefixExceptionMessage;
    }

    IMetadataAccess IAssemblyResolver.ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation)
    {
      if (myHashReportedErrors.Add(name))
      {
        // The prefix is followed by a space only when it is non-empty.
        var ex = new InvalidOperationException(
          string.Format("{0}Reference from assembly {2} to assembly {1} could not be resolved.",
            StringUtil.IsEmpty(myExceptionMessagePrefix) ? "" : (myExceptionMessagePrefix + " "),
            name.Name.QuoteIfNeeded(),
            "null"));

        myOnError.Handle(ex);
      }

      assemblyLocation = null;
      return null;
    }
  }
}
