/*
 * Presents a flat hierarchy to Visual Studio: a root item whose children are string monikers, each
 * given a numeric item id when it is registered through AddItem. Registering an item and setting
 * its icon are tied to a Lifetime, and additions, deletions and new icons are reported to the
 * event sinks advised through AdviseHierarchyEvents. GetProperty answers the IDE's tree-walking
 * queries from the moniker map, ordering children by ascending id, while GetMkDocument and
 * IsDocumentInProject translate between monikers and ids. Dirty checks and saves are forwarded to
 * the document data object the IDE passes in, and most other interface members return fixed
 * values.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ProjectModel;
using File=System.IO.File;
using HResults = Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

#endregion

namespace JetBrains.VsIntegration.PersistableView
{
  internal class VsUIHierarchy :
    IVsUIHierarchy,
    HResults.IVsPersistHierarchyItem2,
    HResults.IVsProject
  {
    #region members

    /// <summary>
    /// Source of event sink cookies: post-incremented in AdviseHierarchyEvents, so the first sink
    /// gets cookie 0, the next 1, and so on.
    /// </summary>
    uint myNextHierarchyEventSinkCookie;

    /// <summary>
    /// Holds whatever SetSite last stored; GetSite hands it back, and it is null before SetSite is
    /// called.
    /// </summary>
    IServiceProvider myServiceProvider = null;

    private readonly IApplicationDescriptor myProduct;

    /// <summary>
    /// Next id AddItem hands out; it only ever grows by one per call, so ids are not reused even
    /// after their items are removed.
    /// </summary>
    private VSITEMID myCurrentId = (VSITEMID) 2008;

    /// <summary>
    /// Advised sinks keyed by cookie; FireVsHierarchyEvents walks all of them.
    /// </summary>
    [NotNull]
    readonly IDictionary<VSCOOKIE, IVsHierarchyEvents> myMapHierarchyEventSinks =
      new Dictionary<VSCOOKIE, IVsHierarchyEvents>();

    /// <summary>
    /// Icon handle per item id, written by SetIcon and read by GetProperty for
    /// VSHPROPID_IconHandle.
    /// </summary>
    [NotNull]
    readonly Dictionary<VSITEMID, IntPtr> myMapItemidToIcon = new Dictionary<VSITEMID, IntPtr>();

    /// <summary>
    /// The children of the root: moniker to id and back. Only ids in this map count as existing
    /// items in GetProperty and IVsProject lookups.
    /// </summary>
    [NotNull]
    readonly BidirectionalMap<string, VSITEMID> myMapMonikerToItemid = new BidirectionalMap<string, VSITEMID>();

    #endregion

    public VsUIHierarchy(IApplicationDescriptor product)
    {
      this.myProduct = product;
    }

    #region non-interface

    /// <summary>
    /// The id is reserved at once and returned, but the item only joins the map, and sinks only
    /// hear of it, inside the lifetime's opening action; the closing action removes it by moniker
    /// and reports the deletion.
    /// </summary>
    public VSITEMID AddItem([NotNull] Lifetime lifetime, [NotNull] string moniker)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (moniker == null) throw new ArgumentNullException("moniker");

      // For example, the first call returns 2008 and the second 2009, whichever lifetime each
      // belongs to.
      VSITEMID itemid = myCurrentId;
      myCurrentId = (VSITEMID) ((uint) myCurrentId + 1);

      lifetime.AddBracket(() =>
      {
        myMapMonikerToItemid.Add(moniker, itemid);
        // The new item is reported as added after the largest smaller id in the map, or as the
        // first child when there is none.
        var previous = myMapMonikerToItemid.RightKeys.Where(other => other.CompareTo(itemid) < 0).ToList();
        // With 2008 and 2009 in the map, adding 2010 reports 2009 as the previous sibling; with an
        // empty map it reports VSITEMID_NIL.
        var previousId = previous.Any() ? previous.Max() : VSITEMID.VSITEMID_NIL;
        FireVsHierarchyEvents(sink => sink.OnItemAdded((uint) VSITEMID.VSITEMID_ROOT, (uint) previousId, (uint) itemid));
      },
      () =>
      {
        myMapMonikerToItemid.RemoveLeft(moniker);
        FireVsHierarchyEvents(sink => sink.OnItemDeleted((uint) itemid));
      });

      return itemid;
    }

    /// <summary>
    /// Shows the icon for the item for as long as the lifetime lives; a later icon replaces it. The IDE
    /// is told that the item's icon has changed.
    /// </summary>
    public unsafe void SetIcon([NotNull] Lifetime lifetime, VSITEMID itemid, void* hIcon)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      var icon = (IntPtr) hIcon;
      lifetime.AddBracket(() =>
      {
        // The indexer overwrites any handle already stored for the item, which is what lets a
        // later icon replace an earlier one.
        myMapItemidToIcon[itemid] = icon;
        FireVsHierarchyEvents(sink => sink.OnPropertyChanged((uint) itemid, (int) VSHPROPID.VSHPROPID_IconHandle, 0));
      },
      () =>
      {
        // The handle dies with the lifetime: it is dropped unless another icon has replaced it already.
        IntPtr current;
        if (myMapItemidToIcon.TryGetValue(itemid, out current) && current == icon)
          myMapItemidToIcon.Remove(itemid);
      });
    }

    /// <summary>
    /// Fails with ArgumentOutOfRangeException when the moniker is not in the map, which includes
    /// the time before its AddItem lifetime opens and after it ends.
    /// </summary>
    [NotNull]
    public VsHierarchyItem GetHierarchyItem([NotNull] string moniker)
    {
      if (moniker == null) throw new ArgumentNullException("moniker");
      VSITEMID itemid;
      if (!myMapMonikerToItemid.TryGetRightByLeft(moniker, out itemid))
        throw new ArgumentOutOfRangeException("moniker", moniker, "There is not item registered with such a moniker.");
      return new VsHierarchyItem(this, itemid);
    }

    /// <summary>
    /// Turns the IUnknown pointer the IDE passes into a managed object and returns null when that
    /// object does not implement IVsPersistDocData.
    /// </summary>
    [CanBeNull]
    static IVsPersistDocData TryGetPersistDocData(IntPtr punkDocData)
    {
      Object obj = Marshal.GetObjectForIUnknown(punkDocData);
      if (obj == null) return null;
      return obj as IVsPersistDocData;
    }

    /// <summary>
    /// Invokes the action once for each advised sink, each call wrapped in Logger.Catch.
    /// </summary>
    void FireVsHierarchyEvents([NotNull] Action<IVsHierarchyEvents> FWithSink)
    {
      if (FWithSink == null) throw new ArgumentNullException("FWithSink");
      myMapHierarchyEventSinks.Values.ForEach(sink =>
        Logger.Catch(() => FWithSink(sink)));
    }

    #endregion

    #region IVsPersistHierarchyItem2

    /// <summary>
    /// Accepted and ignored; S_OK is returned whatever fIgnore says.
    /// </summary>
    int HResults.IVsPersistHierarchyItem2.IgnoreItemFileChanges(uint itemid, int fIgnore)
    {
      return VSConstants.S_OK;
    }

    /// <summary>
    /// Without persistable document data the item is reported clean; with it, the document's own
    /// answer is returned, and a failing HRESULT passed to AssertSucceeded, or any other exception,
    /// is logged and turned into E_FAIL.
    /// </summary>
    public int IsItemDirty(uint itemid, IntPtr punkDocData, out int pfDirty)
    {
      pfDirty = 0;
      try
      {
        var docData = TryGetPersistDocData(punkDocData);
        if (docData != null)
          HResultsEx.AssertSucceeded(docData.IsDocDataDirty(out pfDirty), "Could not as the persist-document if it's dirty.");

        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return VSConstants.E_FAIL;
      }
    }

    /// <summary>
    /// Items are always reported as not reloadable, which matches ReloadItem returning E_NOTIMPL.
    /// </summary>
    int HResults.IVsPersistHierarchyItem2.IsItemReloadable(uint itemid, out int pfReloadable)
    {
      pfReloadable = 0;
      return VSConstants.S_OK;
    }

    int HResults.IVsPersistHierarchyItem2.ReloadItem(uint itemid, uint dwReserved)
    {
      return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Passes dwSave to the document's SaveDocData; pfCanceled comes back from the document and the
    /// moniker it returns is discarded. Failures are logged and reported as E_FAIL.
    /// </summary>
    public int SaveItem(VSSAVEFLAGS dwSave, string pszSilentSaveAsName, uint itemid, IntPtr punkDocData, out int pfCanceled)
    {
      pfCanceled = 0;
      try
      {
        var docData = TryGetPersistDocData(punkDocData);
        if (docData != null)
        {
          string pbstrMoniker;
          HResultsEx.AssertSucceeded(docData.SaveDocData(dwSave, out pbstrMoniker, out pfCanceled), "The document failed to save.");
        }

        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return VSConstants.E_FAIL;
      }
    }

    #endregion

    #region IVsProject

    /// <summary>
    /// Items cannot be added through IVsProject; they come only from the non-interface AddItem.
    /// </summary>
    int HResults.IVsProject.AddItem(uint itemidLoc, HResults.VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, HResults.VSADDRESULT[] pResult)
    {
      return VSConstants.E_NOTIMPL;
    }

    int HResults.IVsProject.GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
    {
      pbstrItemName = null;
      return VSConstants.E_NOTIMPL;
    }

    int HResults.IVsProject.GetItemContext(uint itemid, out IServiceProvider ppSP)
    {
      ppSP = null;
      return VSConstants.S_OK;
    }

    /// <summary>
    /// Returns the moniker for a registered id; any other id, the root included since it is never
    /// in the map, gives E_INVALIDARG.
    /// </summary>
    int HResults.IVsProject.GetMkDocument(uint itemid, out string pbstrMkDocument)
    {
      pbstrMkDocument = null;

      try
      {
        if (!myMapMonikerToItemid.TryGetLeftByRight((VSITEMID) itemid, out pbstrMkDocument))
          return VSConstants.E_INVALIDARG;

        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return VSConstants.E_FAIL;
      }
    }

    /// <summary>
    /// A moniker that is not found still yields S_OK, with pfFound 0 and pitemid VSITEMID_NIL.
    /// </summary>
    int HResults.IVsProject.IsDocumentInProject(string pszMkDocument, out int pfFound, HResults.VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
    {
      pfFound = 0;
      pitemid = (uint) VSITEMID.VSITEMID_NIL;
      try
      {
        VSITEMID itemid;
        if (myMapMonikerToItemid.TryGetRightByLeft(pszMkDocument, out itemid))
        {
          pfFound = 1;
          pitemid = (uint) itemid;
        }

        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return VSConstants.E_FAIL;
      }
    }

    int HResults.IVsProject.OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out HResults.IVsWindowFrame ppWindowFrame)
    {
      ppWindowFrame = null;
      return VSConstants.E_NOTIMPL;
    }

    #endregion

    #region IVsUIHierarchy

    /// <summary>
    /// A null sink gets E_POINTER and cookie 0; otherwise the sink is stored under a fresh cookie
    /// until UnadviseHierarchyEvents removes it.
    /// </summary>
    public int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie)
    {
      pdwCookie = 0;
      try
      {
        if (pEventSink == null)
          return VSConstants.E_POINTER;

        pdwCookie = myNextHierarchyEventSinkCookie++;
        myMapHierarchyEventSinks.Add((VSCOOKIE)pdwCookie, pEventSink);
        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return VSConstants.E_FAIL;
      }
    }

    public int Close()
    {
      return VSConstants.S_OK;
    }

    public int ExecCommand(uint itemid, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
      return VSConstants.S_OK;
    }

    public int GetCanonicalName(uint itemid, out string pbstrName)
    {
      pbstrName = null;
      return VSConstants.S_OK;
    }

    public int GetGuidProperty(uint itemid, int propid, out Guid pguid)
    {
      pguid = Guid.Empty;
      return VSConstants.S_OK;
    }

    public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested)
    {
      ppHierarchyNested = IntPtr.Zero;
      pitemidNested = (uint) VSITEMID.VSITEMID_NIL;
      return VSConstants.S_OK;
    }

    /// <summary>
    /// The tree is one level deep: the root's children are all ids in the moniker map, ordered by
    /// ascending id, and no registered item has children. Unknown ids give E_INVALIDARG for the
    /// navigation, icon and save-name properties.
    /// </summary>
    public int GetProperty(uint uitemid, int propid, out object pvar)
    {
      var itemid = (VSITEMID) uitemid;
      try
      {
        switch ((VSHPROPID) propid)
        {
          // These answers are fixed and shared by every item; they fall through to the S_OK after
          // the switch.
          case VSHPROPID.VSHPROPID_ShowOnlyItemCaption:
          case VSHPROPID.VSHPROPID_IsNewUnsavedItem:
            pvar = false;
            break;

          case VSHPROPID.VSHPROPID_IsNonMemberItem:
            pvar = false;
            break;

          case VSHPROPID.VSHPROPID_ParentHierarchy:
            pvar = null;
            break;

          // The root shows the product icon; a registered item shows the handle SetIcon stored for
          // it.
          case VSHPROPID.VSHPROPID_IconHandle:
            if (itemid == VSITEMID.VSITEMID_ROOT)
            {
              pvar = myProduct.ProductIcon.Handle;
              return VSConstants.S_OK;
            }

            if (myMapMonikerToItemid.ContainsRight(itemid))
            {
              pvar = myMapItemidToIcon.TryGetValue(itemid);
              return VSConstants.S_OK;
            }

            pvar = null;
            return VSConstants.E_INVALIDARG;

          case VSHPROPID.VSHPROPID_LAST:
            // The root is answered with VSITEMID_NIL and every registered item with the root id.
            if (itemid == VSITEMID.VSITEMID_ROOT)
            {
              pvar = (uint) VSITEMID.VSITEMID_NIL;
              return VSConstants.S_OK;
            }

            if (myMapMonikerToItemid.ContainsRight(itemid))
            {
              pvar = (uint) VSITEMID.VSITEMID_ROOT;
              return VSConstants.S_OK;
            }

            pvar = (uint) VSITEMID.VSITEMID_NIL;
            return VSConstants.E_INVALIDARG;

          case VSHPROPID.VSHPROPID_FirstChild:
            if (itemid == VSITEMID.VSITEMID_ROOT)
            {
              // With ids 2009 and 2012 registered, the root's first child is 2009; with none,
              // VSITEMID_NIL.
              pvar = (uint) (myMapMonikerToItemid.Count > 0
                ? myMapMonikerToItemid.RightKeys.Min()
                : VSITEMID.VSITEMID_NIL);
              return VSConstants.S_OK;
            }

            if (myMapMonikerToItemid.ContainsRight(itemid))
            {
              pvar = (uint) VSITEMID.VSITEMID_NIL;
              return VSConstants.S_OK;
            }

            pvar = (uint) VSITEMID.VSITEMID_NIL;
            return VSConstants.E_INVALIDARG;

          case VSHPROPID.VSHPROPID_NextSibling:
            if (itemid == VSITEMID.VSITEMID_ROOT)
            {
              pvar = (uint) VSITEMID.VSITEMID_NIL;
              return VSConstants.S_OK;
            }
            if (myMapMonikerToItemid.ContainsRight(itemid))
            {
              pvar = VSITEMID.VSITEMID_NIL;
              // The next sibling is the smallest id larger than this one: with 2008, 2010 and 2011
              // registered, 2008 gives 2010 and 2011 gives VSITEMID_NIL. A lone item has no
              // sibling, so the search is skipped.
              if (myMapMonikerToItemid.Count > 1)
              {
                var items = myMapMonikerToItemid.RightKeys.Where(other => other.CompareTo(itemid) > 0).ToList();
                if (items.Any())
                  pvar = items.Min();
              }

              return VSConstants.S_OK;
            }

            pvar = (uint) VSITEMID.VSITEMID_NIL;
            return VSConstants.E_INVALIDARG;

          case VSHPROPID.VSHPROPID_SaveName:
            // The root has a fixed save name, and each item's save name is its moniker.
            if (itemid == VSITEMID.VSITEMID_ROOT)
            {
              pvar = "JetBrains Items";
              return VSConstants.S_OK;
            }

            string moniker;
            if (myMapMonikerToItemid.TryGetLeftByRight(itemid, out moniker))
            {
              pvar = moniker;
              return VSConstants.S_OK;
            }

            pvar = null;
            return VSConstants.E_INVALIDARG;

          case VSHPROPID.VSHPROPID_IconIndex:
          case VSHPROPID.VSHPROPID_IconImgList:
          case VSHPROPID.VSHPROPID_Caption:
          // These and every other property are answered with null and E_NOTIMPL.
          default:
            pvar = null;
            return VSConstants.E_NOTIMPL;
        }

        // Reached only from the cases that break out of the switch rather than returning.
        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        pvar = null;
        Logger.LogException(ex);
        return VSConstants.E_FAIL;
      }
    }

    public int GetSite(out IServiceProvider ppSP)
    {
      ppSP = myServiceProvider;
      return VSConstants.S_OK;
    }

    public int ParseCanonicalName(string pszName, out uint pitemid)
    {
      pitemid = (uint) VSITEMID.VSITEMID_NIL;
      return VSConstants.S_OK;
    }

    /// <summary>
    /// The hierarchy never objects to being closed.
    /// </summary>
    public int QueryClose(out int pfCanClose)
    {
      pfCanClose = 1;
      return VSConstants.S_OK;
    }

    public int QueryStatusCommand(uint itemid, ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
    {
      return VSConstants.S_OK;
    }

    public int SetGuidProperty(uint itemid, int propid, ref Guid rguid)
    {
      return VSConstants.S_OK;
    }

    public int SetProperty(uint itemid, int propid, object var)
    {
      return VSConstants.S_OK;
    }

    public int SetSite(IServiceProvider psp)
    {
      myServiceProvider = psp;
      return VSConstants.S_OK;
    }

    public int UnadviseHierarchyEvents(uint dwCookie)
    {
      try
      {
        // A cookie that is not currently advised gives E_INVALIDARG.
        if (!myMapHierarchyEventSinks.Remove((VSCOOKIE) dwCookie))
          return VSConstants.E_INVALIDARG;

        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return VSConstants.E_FAIL;
      }
    }

    // ReSharper disable InconsistentNaming
    int IVsUIHierarchy.Unused0()
    {
      return VSConstants.S_OK;
    }

    int IVsUIHierarchy.Unused1()
    {
      return VSConstants.S_OK;
    }

    int IVsUIHierarchy.Unused2()
    {
      return VSConstants.S_OK;
    }

    int IVsUIHierarchy.Unused3()
    {
      return VSConstants.S_OK;
    }

    int IVsUIHierarchy.Unused4()
    {
      return VSConstants.S_OK;
    }

    int IVsHierarchy.Unused0()
    {
      return VSConstants.S_OK;
    }

    int IVsHierarchy.Unused1()
    {
      return VSConstants.S_OK;
    }

    int IVsHierarchy.Unused2()
    {
      return VSConstants.S_OK;
    }

    int IVsHierarchy.Unused3()
    {
      return VSConstants.S_OK;
    }

    int IVsHierarchy.Unused4()
    {
      return VSConstants.S_OK;
    }

    // ReSharper restore InconsistentNaming

    #endregion
  }
}
