/*
 * Extension methods that read VS hierarchies one at a time from an IEnumHierarchies, plus a lookup
 * of a referenced project's display name that logs failures and falls back instead of throwing.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ProjectModel
{
  public static class VSProjectUtil
  {
    [CanBeNull]
    [Guard(Rgc.Invariant)]
    public static IVsHierarchy TryGetNextHierarchy([NotNull] this IEnumHierarchies enumHier)
    {
      if (enumHier == null) throw new ArgumentNullException("enumHier");
      uint pceltFetched;
      // A single-element buffer, since Next is always asked for exactly one item.
      var rgelt = new IVsHierarchy[1];
      HResults hr = (HResults)enumHier.Next(1, rgelt, out pceltFetched);
      HResultHelpers.Assert(hr, "Failed to enumerate the hierarchies.");
      // Any result other than S_OK, or a zero fetched count, yields null, which callers treat as
      // the end of enumeration.
      return hr == HResults.S_OK && pceltFetched != 0 ? rgelt[0] : null;
    }


    [NotNull]
    [Guard(Rgc.Invariant)]
    public static IEnumerable<IVsHierarchy> Enumerate([NotNull] this IEnumHierarchies enumHier)
    {
      if (enumHier == null) throw new ArgumentNullException("enumHier");
      uint pceltFetched;
      // The buffer is reused across iterations, and each element is yielded before the next call
      // overwrites it. Next runs only as the caller advances the sequence.
      var rgelt = new IVsHierarchy[1];
      for (;;)
      {
        HResults hr = (HResults)enumHier.Next(1, rgelt, out pceltFetched);
        HResultHelpers.Assert(hr, "Failed to enumerate the hierarchies.");
        if (hr != HResults.S_OK || pceltFetched == 0)
          yield break;
        yield return rgelt[0];
      }
    }

    [CanBeNull]
    public static string GetReferencedProjectName([NotNull] Project referencedProject, [NotNull] VSLangProj.Reference reference)
    {
      if (referencedProject == null) throw new ArgumentNullException("referencedProject");
      if (reference == null) throw new ArgumentNullException("reference");
      // reference.Name is tried first. If reading it throws, the project's Name is used instead,
      // and if that throws too, null is returned. Both exceptions are logged silently.
      string referenceName = null;
      try
      {
        referenceName = reference.Name;
      } catch (System.Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        try
        {
          referenceName = referencedProject.Name;
        }
        catch (System.Exception ex2)
        {
          Logger.LogExceptionSilently(ex2);
        }
      }
      return referenceName;
    }
  }
}
