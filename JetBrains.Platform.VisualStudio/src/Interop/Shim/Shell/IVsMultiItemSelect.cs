using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.UI.Interop;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Shim.Shell
{
  /// <summary>
  /// Value-type wrapper over the COM multi-selection object. The default value has a null Raw, and
  /// RawNotNull guards the calls.
  /// </summary>
  public struct IVsMultiItemSelect
  {
    [CanBeNull]
    public readonly global::Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect Raw;

    /// <exception cref = "ArgumentNullException"><paramref name = "raw"/> is Nothing.</exception>
    public IVsMultiItemSelect([NotNull] global::Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect raw)
    {
      if (raw == null) throw new ArgumentNullException("raw");
      Raw = raw;
    }

    /// <summary>
    /// Gets a value indicating whether the underlying interface reference is not Nothing.
    /// </summary>
    /// <returns>
    /// <c>True</c> if the underlying interface is not Nothing.
    /// </returns>
    public bool IsNotNull
    {
      get { return Raw != null; }
    }

    /// <summary>
    /// Gets a value indicating whether the underlying interface reference is Nothing.
    /// </summary>
    /// <returns>
    /// <c>True</c> if the underlying interface is Nothing.
    /// </returns>
    public bool IsNull
    {
      get { return Raw == null; }
    }

    /// <summary>
    /// Gets the underlying reference and asserts that the reference is not Nothing.
    /// </summary>
    /// <exception cref="NullReferenceException">The underlying interface is Nothing.</exception>
    [NotNull]
    public global::Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect RawNotNull
    {
      get
      {
        if (Raw == null) throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name));
        return Raw;
      }
    }

    /// <summary>
    /// Asserts that the underlying interface reference is not Nothing.
    /// </summary>
    /// <exception cref="NullReferenceException">The underlying interface is Nothing.</exception>
    public void AssertNotNull()
    {
      if (Raw == null) throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name));
    }

    /// <summary>
    /// Each entry goes through CreateHitemFromSelectionEntry, so an entry with a NIL or SELECTION
    /// id throws InvalidOperationException instead of being skipped.
    /// </summary>
    [NotNull]
    public List<VsHierarchyItem> GetSelectedItems(global::Microsoft.VisualStudio.Shell.Interop.IVsSolution vsSolution)
    {
      uint pcitems;
      int pfSingleHierarchy;
      // The count is read first because the array passed to GetSelectedItems must be sized by the
      // caller. With zero items the result is an empty list.
      RawNotNull.GetSelectionInfo(out pcitems, out pfSingleHierarchy)
        .AssertSucceeded("Could not get the number of selected items.");
      // Zero flags request the default selection info for each entry.
      const __VSGSIFLAGS itemflags = 0;
      var rgitemsel = new VSITEMSELECTION[pcitems];
      // The count passed must match the array length, or the call would write past or short of the
      // buffer.
      RawNotNull.GetSelectedItems((uint) itemflags, pcitems, rgitemsel)
        .AssertSucceeded(string.Format("Could not get the {0} selected items.", pcitems));
      return rgitemsel.Select((item => IVsMonitorSelection.CreateHitemFromSelectionEntry(item.pHier, (VSITEMID) item.itemid, vsSolution))).ToList();
    }
  }
}
