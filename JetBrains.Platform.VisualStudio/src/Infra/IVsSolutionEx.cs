/*
 * Extension that returns the root hierarchy item of a Visual Studio solution by treating the
 * solution object as its own hierarchy.
 */
using System;
using JetBrains.Annotations;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Infra
{
  public static class IVsSolutionEx
  {
    [NotNull]
    public static VsHierarchyItem GetSolutionHitem([NotNull] this IVsSolution vssol)
    {
      if (vssol == null) throw new ArgumentNullException("vssol");
      return VsHierarchyEx.GetRootItem((IVsHierarchy) vssol);
    }
  }
}
