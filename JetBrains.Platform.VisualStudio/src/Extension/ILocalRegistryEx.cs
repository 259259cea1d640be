/*
 * Extension that reads the local registry root from ILocalRegistry2 as a string; a failed call
 * goes through its Assert check, and an empty root throws, so callers never receive an empty
 * value.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Extension
{
  public static class ILocalRegistryEx
  {
    [NotNull] public static string GetLocalRegistryRoot([NotNull] this ILocalRegistry2 lreg)
    {
      if (lreg == null) throw new ArgumentNullException("lreg");
      
      string root;
      lreg.GetLocalRegistryRoot(out root).Assert("Could not get the local Registry root.");
      if (StringUtil.IsEmpty(root)) throw new InvalidOperationException(string.Format("Could not get the local Registry root. The result is empty."));
      return root;
    }
  }
}
