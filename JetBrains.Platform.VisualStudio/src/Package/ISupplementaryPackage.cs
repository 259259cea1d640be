/*
 * Extends IVsPackage with a write-only IsActive flag that implementers receive but never expose.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Package
{
  [SuppressMessage("ReSharper", "InconsistentNaming")]
  public interface ISupplementaryPackage : IVsPackage
  {
    bool IsActive { set; }
  }
}
