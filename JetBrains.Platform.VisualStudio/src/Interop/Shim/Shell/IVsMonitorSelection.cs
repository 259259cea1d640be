using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Shim.Shell
{
  /// <summary>Provides read-only access to a
  /// <c>Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection</c> object.
  /// </summary>
  public struct IVsMonitorSelection
  {
    /// <summary>Gets the raw COM interface this wrapper object is wrapping.</summary>
    [CanBeNull]
    public readonly global::Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection Raw;

    /// <exception cref = "ArgumentNullException"><paramref name = "raw"/> is Nothing.</exception>
    public IVsMonitorSelection([NotNull] global::Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection raw)
    {
      // The constructor rejects null, but default(IVsMonitorSelection) still has a null Raw, so
      // instance members go through RawNotNull.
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
    public global::Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection RawNotNull
    {
      get
      {
        // Throws NullReferenceException with the wrapper's type name rather than failing later
        // inside a COM call with a less specific message.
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
    /// The context GUID is passed by ref only because the COM signature requires it. The caller's
    /// copy is a by-value parameter, so it is never altered. A failing HRESULT throws through
    /// AssertSucceeded rather than returning a zero cookie.
    /// </summary>
    public uint GetCmdUIContextCookie(Guid context)
    {
      global::Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection raw = RawNotNull;
      uint pdwCookie;
      raw.GetCmdUIContextCookie(ref context, out pdwCookie).AssertSucceeded();
      return pdwCookie;
    }

    /// <summary>
    /// Returns an empty list when nothing is selected. It returns several items for a
    /// multi-selection and exactly one otherwise. The solution is needed so that a null hierarchy
    /// with the root item id can be mapped to the solution node.
    /// </summary>
    [NotNull]
    public List<VsHierarchyItem> GetCurrentSelection([NotNull] global::Microsoft.VisualStudio.Shell.Interop.IVsSolution vsSolution)
    {
      if (vsSolution == null) throw new ArgumentNullException("vsSolution");
      IntPtr ppHierarchy;
      uint pitemid;
      global::Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect ppMIS;
      IntPtr ppSC;
      // The out pointers for the hierarchy and the selection container are raw IUnknown references
      // owned by this method. A failing HRESULT throws before the try, so nothing is released on
      // that path.
      RawNotNull.GetCurrentSelection(out ppHierarchy, out pitemid, out ppMIS, out ppSC).AssertSucceeded("Could not get the current selection.");
      try
      {
        // Marshal.GetObjectForIUnknown takes its own reference through the runtime callable
        // wrapper. The raw pointer still has to be released below.
        return VsSelectionToList(
            ppHierarchy != IntPtr.Zero
            ? (global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy) Marshal.GetObjectForIUnknown(ppHierarchy)
            : null,
            (VSITEMID) pitemid,
            ppMIS,
            vsSolution);
      }
      finally
      {
        // Released in finally so the COM references do not leak when converting the selection
        // throws. This includes a multiselection token or a null hierarchy with a non-root item.
        if (ppHierarchy != IntPtr.Zero)
          Marshal.Release(ppHierarchy);
        // The selection container is not used here, but its reference was handed out by the call
        // and must still be released.
        if (ppSC != IntPtr.Zero)
          Marshal.Release(ppSC);
      }
    }

    /// <summary>Gets the last window frame that has focus.</summary>
    [CanBeNull]
    [Pure]
    public IVsWindowFrame GetSelectedWindowFrame()
    {
      // If the element is missing or is not a window frame, TryGetCurrentElementValue yields null.
      // The result is then a wrapper with a null Raw rather than a null return, so callers check
      // IsNull.
      return new IVsWindowFrame {Raw = TryGetCurrentElementValue<global::Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame>(VSSELELEMID.SEID_WindowFrame)};
    }

    /// <summary>Gets the active selection container if there is one.</summary>
    /// <returns>The <see cref="T:global::Microsoft.VisualStudio.Shell.Interop.ISelectionContainer"/> object if successful; otherwise, a null reference (<see langword="Nothing"/> in Visual Basic).</returns>
    [CanBeNull]
    public global::Microsoft.VisualStudio.Shell.Interop.ISelectionContainer GetSelectionContainer()
    {
      // Both pointers start at zero so the finally block can tell whether the call ever handed out
      // a reference, including when RawNotNull throws first.
      global::System.IntPtr pHierarchy = IntPtr.Zero;
      global::System.IntPtr ppSC = IntPtr.Zero;
      global::Microsoft.VisualStudio.Shell.Interop.ISelectionContainer result = null;
      try
      {
        uint pitemid;
        global::Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect ppMIS;
        // Unlike GetCurrentSelection, a failing HRESULT is not thrown here. It only leaves the
        // result null.
        if (ErrorHandler.Succeeded(RawNotNull.GetCurrentSelection(out pHierarchy, out pitemid, out ppMIS, out ppSC)))
        {
          // The "as" cast returns null when the container object does not implement
          // ISelectionContainer, rather than throwing.
          if (ppSC != IntPtr.Zero)
            result = Marshal.GetObjectForIUnknown(ppSC) as global::Microsoft.VisualStudio.Shell.Interop.ISelectionContainer;
        }
      }
      finally
      {
        if (pHierarchy != IntPtr.Zero)
          Marshal.Release(pHierarchy);
        if (ppSC != IntPtr.Zero)
          Marshal.Release(ppSC);
      }
      return result;
    }

    /// <exception cref = "VsException">The call failed.</exception>
    public bool IsCmdUIContextActive(uint context)
    {
      int pfActive;
      RawNotNull.IsCmdUIContextActive(context, out pfActive).AssertSucceeded();
      // The COM flag is an int, so any non-zero value counts as active.
      return pfActive != 0;
    }

    /// <exception cref = "VsException">The call failed.</exception>
    [CanBeNull]
    [Pure]
    public TValue TryGetCurrentElementValue<TValue>(VSSELELEMID elementid)
    {
      object pvarValue;
      RawNotNull.GetCurrentElementValue((uint) elementid, out pvarValue)
        .AssertSucceeded(string.Format("Could not get the current element value for {0}.", elementid));
      // A wrong-typed or null element value gives default(TValue) instead of an
      // InvalidCastException. A failing HRESULT still throws above.
      return pvarValue is TValue
        ? (TValue) pvarValue
        : default(TValue);
    }

    /// <exception cref = "InvalidOperationException"><paramref name = "hierarchy"/>
    /// is Nothing but the <paramref name = "itemid"/> is not VSITEMID_ROOT.</exception>
    [NotNull]
    internal static VsHierarchyItem CreateHitemFromSelectionEntry(
      [CanBeNull] global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy,
      VSITEMID itemid, global::Microsoft.VisualStudio.Shell.Interop.IVsSolution vsSolution)
    {
      // VSITEMID_SELECTION and VSITEMID_NIL are not real items. Callers such as VsSelectionToList
      // must filter them first. This method only converts a single concrete entry.
      if (itemid == VSITEMID.VSITEMID_SELECTION)
        throw new InvalidOperationException(
          "This is not a hierarchy item but a "
          + "multiselection token. It must be dealt with outside this function.");
      if (itemid == VSITEMID.VSITEMID_NIL)
        throw new InvalidOperationException("The Item ID is Null. It must be dealt with outside this function.");
      // A null hierarchy is only accepted for the root item, which stands for the solution node.
      // The solution object is cast to IVsHierarchy for that case.
      if (hierarchy == null)
      {
        if (itemid == VSITEMID.VSITEMID_ROOT)
          return VsHierarchyItem.CreateRoot((global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy) vsSolution);
        var ex = new InvalidOperationException(
          "The hierarchy is Null, and the item ID is not the only allowed in this case VSITEMID_ROOT.");
        throw ex;
      }
      return new VsHierarchyItem(hierarchy, itemid);
    }

    /// <summary>
    /// Maps the three selection shapes to a list. NIL means no selection and gives an empty list.
    /// SELECTION means a multi-selection, read through multisel. Any other id is a single item in
    /// the given hierarchy.
    /// </summary>
    [NotNull]
    internal static List<VsHierarchyItem> VsSelectionToList([CanBeNull] global::Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy, VSITEMID itemid,
                                                            [CanBeNull] global::Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect multisel, global::Microsoft.VisualStudio.Shell.Interop.IVsSolution vsSolution)
    {
      if (itemid == VSITEMID.VSITEMID_NIL)
        return new List<VsHierarchyItem>();
      if (itemid == VSITEMID.VSITEMID_SELECTION)
      {
        // A multiselection token without a multi-item object is logged rather than thrown, so a
        // selection change never fails the caller. It yields an empty list.
        if (multisel == null)
        {
          Logger.LogException(
            new InvalidOperationException(
              "There're multiple selected items (itemid == VSITEMID_SELECTION), but the multiple selection object is not set."));
          return new List<VsHierarchyItem>();
        }
        // Done the hard way: Get the item array and then convert each item into a project node.
        return new IVsMultiItemSelect(multisel).GetSelectedItems(vsSolution);
      }
      return new List<VsHierarchyItem> {CreateHitemFromSelectionEntry(hierarchy, itemid, vsSolution)};
    }

    /// <exception cref="ArgumentNullException">The <paramref name="lifetime"/> is Nothing.</exception>
    /// <exception cref="ArgumentNullException">The <paramref name="sink"/> is Nothing.</exception>
    internal void AdviseSelectionEventsInternal(
      [NotNull] Lifetime lifetime,
      [NotNull] global::Microsoft.VisualStudio.Shell.Interop.IVsSelectionEvents sink)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (sink == null) throw new ArgumentNullException("sink");
      global::Microsoft.VisualStudio.Shell.Interop.IVsMonitorSelection selmon = RawNotNull;
      // The type name serves as the lifetime's diagnostic id.
      string id = GetType().Name;
      Lifetimes.Define(lifetime,
                       id,
                       (defEnsured, lifeEnsured) =>
                       {
                         // The definition must be terminated on the same thread that created it,
                         // so that unadvising runs exactly once.
                         defEnsured.EnsureEverTerminated_SingleThreaded(id);
                         // The cookie is captured by both closures. The advise lambda writes it
                         // and the unadvise lambda later reads the same variable, so unadvise uses
                         // the cookie returned by advise.
                         uint cookie = 0;
                         // The bracket advises now and unadvises when the lifetime terminates. The
                         // HRESULTs of both calls are not checked here.
                         lifeEnsured.AddBracket(() => selmon.AdviseSelectionEvents(sink, out cookie),
                                            () => selmon.UnadviseSelectionEvents(cookie));
                       });
    }
  }
}
