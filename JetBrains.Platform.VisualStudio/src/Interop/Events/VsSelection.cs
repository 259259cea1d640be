/*
 * Mirrors the shell's selection state into data-flow signals and properties that live for the
 * given lifetime. A nested Sink receives the shell's selection callbacks and fires
 * SelectionChanged, ElementValueChanged or CmdUIContextChanged. It logs any exception a subscriber
 * throws instead of letting it reach the shell. The constructor attaches two handlers: each
 * SelectionChanged re-queries the current selection and applies the difference to the Selection
 * collection, and each ElementValueChanged re-reads the selected window frame into
 * SelectedWindowFrame. Both handlers also run once during construction, so the state is filled in
 * before any shell event arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Annotations;
using EnvDTE;
using JetBrains.Threading;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.Whidbey.Interop;
using JetBrains.Interop.WinApi;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame;
using IVsMonitorSelection = JetBrains.VsIntegration.Interop.Shim.Shell.IVsMonitorSelection;

namespace JetBrains.VsIntegration.Interop.Events
{
  [ShellComponent]
  public class VsSelection
  {
    #region public events, data etc

    /// <summary>
    /// Carries the arguments of a command UI context change; FActive follows the COM BOOL
    /// convention and is nonzero when the context became active.
    /// </summary>
    public class CmdUIContextChangedEventArgs : EventArgs
    {
      #region data

      private uint _dwCmdUICookie;
      private int _fActive;

      #endregion

      #region public vars

      public uint DwCmdUICookie
      {
        get { return _dwCmdUICookie; }
        set { _dwCmdUICookie = value; }
      }

      public int FActive
      {
        get { return _fActive; }
        set { _fActive = value; }
      }

      #endregion

      #region ctor

      public CmdUIContextChangedEventArgs(uint dwCmdUICookie, int fActive)
      {
        DwCmdUICookie = dwCmdUICookie;
        FActive = fActive;
      }

      #endregion
    }

    public class ElementValueChangedEventArgs : EventArgs
    {
      #region public vars

      public readonly VSSELELEMID ElementId;
      public readonly object ValueNew, ValueOld;

      #endregion

      #region ctor

      /// <summary>
      /// The argument order is old value before new value, which is the reverse of the field
      /// declaration.
      /// </summary>
      public ElementValueChangedEventArgs(VSSELELEMID elementid, object old, object @new)
      {
        ElementId = elementid;
        ValueOld = old;
        ValueNew = @new;
      }

      #endregion
    }

    /// <summary>
    /// ItemsOld is null when the single-argument constructor is used, and that is the constructor
    /// the Sink uses, so handlers cannot rely on ItemsOld.
    /// </summary>
    public class SelectionChangedEventArgs : EventArgs
    {
      #region public data

      [NotNull]
      public readonly List<VsHierarchyItem> ItemsNew;

      [CanBeNull]
      public readonly List<VsHierarchyItem> ItemsOld;

      #endregion

      #region ctor

      public SelectionChangedEventArgs([NotNull] List<VsHierarchyItem> itemsOld, [NotNull] List<VsHierarchyItem> itemsNew)
      {
        if (itemsOld == null) throw new ArgumentNullException("itemsOld");
        if (itemsNew == null) throw new ArgumentNullException("itemsNew");
        ItemsOld = itemsOld;
        ItemsNew = itemsNew;
      }

      public SelectionChangedEventArgs([NotNull] List<VsHierarchyItem> itemsNew)
      {
        if (itemsNew == null) throw new ArgumentNullException("itemsNew");
        ItemsNew = itemsNew;
      }

      #endregion
    }

    #endregion

    #region sink impl

    internal class Sink : IVsSelectionEvents
    {
      #region data

      private readonly VsSelection myOwner;
      private readonly IVsSolution myVsSolution;

      #endregion

      #region ctor

      public Sink(VsSelection owner, IVsSolution vsSolution)
      {
        myOwner = owner;
        myVsSolution = vsSolution;
      }

      #endregion

      #region Implementation of IVsSelectionEvents

      /// <summary>
      /// Returns 0 (S_OK) whether or not a subscriber threw, so a failing handler is logged and
      /// never surfaces to the shell as an error result.
      /// </summary>
      int IVsSelectionEvents.OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
      {
        try
        {
          myOwner.CmdUIContextChanged.Fire(new CmdUIContextChangedEventArgs(dwCmdUICookie, fActive));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return 0;
      }

      int IVsSelectionEvents.OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
      {
        try
        {
          myOwner.ElementValueChanged.Fire(new ElementValueChangedEventArgs((VSSELELEMID)elementid, varValueOld, varValueNew));
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }

        return 0;
      }

      /// <summary>
      /// Only the new hierarchy, item id and multi-select are turned into a list of hierarchy
      /// items; the old-selection arguments and both selection containers are ignored.
      /// </summary>
      int IVsSelectionEvents.OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
      {
        try
        {
          myOwner.SelectionChanged.Fire
            (
            new SelectionChangedEventArgs(IVsMonitorSelection.VsSelectionToList(pHierNew, (VSITEMID)itemidNew, pMISNew, myVsSolution))
            );
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return 0;
      }

      #endregion
    }

    #endregion

    #region public vars and signal

    [Guard(Rgc.Guarded)]
    [NotNull]
    public readonly ISignal<SelectionChangedEventArgs> SelectionChanged;
    [Guard(Rgc.Guarded)]
    [NotNull]
    public readonly ISignal<ElementValueChangedEventArgs> ElementValueChanged;
    [Guard(Rgc.Guarded)]
    [NotNull]
    public readonly ISignal<CmdUIContextChangedEventArgs> CmdUIContextChanged;
    [Guard(Rgc.Guarded)]
    [NotNull]
    public readonly IProperty<IVsWindowFrame> SelectedWindowFrame;


    /// <summary>
    /// Wrapped with EnsureReadonly(myReadonly), and this class passes that token on every Add and
    /// Remove, so other code is expected only to observe the set.
    /// </summary>
    [Guard(Rgc.Guarded)]
    [NotNull]
    public readonly ICollectionEvents<VsHierarchyItem> Selection;

    /// <summary>
    /// When true, the constructor attaches logging to every signal and property it creates.
    /// </summary>
    public readonly bool OptionTrace;

    #endregion

    #region ctor

    public VsSelection(Lifetime lifetime, IVsMonitorSelection vsMonitorSelection, IVsSolution vsSolution)
    {
      var isModeAssert = Defines.IsModeAssert;
      OptionTrace = false;

      Selection = new CollectionEvents<VsHierarchyItem>(lifetime, "Selection", new JetHashSet<VsHierarchyItem>(), true).EnsureThisThread().EnsureReadonly(myReadonly);
      SelectionChanged = new Signal<SelectionChangedEventArgs>(lifetime, "SelectionChanged");
      ElementValueChanged = new Signal<ElementValueChangedEventArgs>(lifetime, "ElementValueChanged");
      CmdUIContextChanged = new Signal<CmdUIContextChangedEventArgs>(lifetime, "CmdUIContextChanged");
      SelectedWindowFrame = new Property<IVsWindowFrame>(lifetime, "SelectedWindowFrame");

      if (OptionTrace)
      {
        ElementValueChanged.LogFirings(lifetime, this);
        SelectionChanged.LogFirings(lifetime, this);
        Selection.LogChanges(lifetime, this);
        CmdUIContextChanged.LogFirings(lifetime, this);
        SelectedWindowFrame.LogChanges(lifetime, this);
      }

      // The Sink is advised before the sync handlers are attached; for as long as the lifetime
      // lasts, its firings of SelectionChanged and ElementValueChanged drive those handlers.
      vsMonitorSelection.AdviseSelectionEventsInternal(lifetime, new Sink(this, vsSolution));

      // Ignores the event arguments, re-reads the whole current selection and applies only the
      // difference. Example: Selection holds {A, B} and the shell now reports {B, C}; A is
      // removed, C is added and B is left alone, so collection subscribers see one removal and one
      // addition. ToList materialises each lazy Except before Selection is mutated, because the
      // first Except enumerates Selection itself.
      Action syncSelection = () =>
                             {
                               JetHashSet<VsHierarchyItem> selection = EnumerableExJet.ToHashSet(vsMonitorSelection.GetCurrentSelection(vsSolution));
                               Selection.Except(selection).ToList().ForEach(item => Selection.Remove(item, myReadonly));
                               selection.Except(Selection).ToList().ForEach(item => Selection.Add(item, myReadonly));
                             };
      // initially set up selection
      SelectionChanged.Advise(lifetime, syncSelection); syncSelection();

      // Runs on every element value change, whatever the element id, and stores the shell's
      // currently selected frame in the property.
      Action syncSelectedWindowFrame = () => SelectedWindowFrame.Value = vsMonitorSelection.GetSelectedWindowFrame();
      // initially set up selected window frame
      ElementValueChanged.Advise(lifetime, syncSelectedWindowFrame); syncSelectedWindowFrame();
    }

    /// <summary>
    /// Static token shared by all instances; passing it to Add and Remove is what lets
    /// syncSelection change the read-only Selection collection.
    /// </summary>
    private static readonly StandardPreconditions.ReadonlyToken myReadonly = new StandardPreconditions.ReadonlyToken("VsSelection");

    #endregion
  }
}
