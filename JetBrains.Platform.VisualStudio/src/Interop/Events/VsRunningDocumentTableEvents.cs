/*
 * Republishes Visual Studio running document table callbacks as signals that other components can
 * subscribe to. At construction the component registers a private sink with the table and hands
 * the registration to its lifetime. The sink implements three versions of the event interface.
 * Each callback wraps the raw cookie, attribute mask, hierarchy or frame into typed arguments and
 * fires the matching signal on the owner. Subscriber exceptions are logged and swallowed, and
 * every callback returns S_OK to the shell.
 */
using System;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.VsIntegration.Interop.Extension;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.Annotations;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.Util;
using JetBrains.Threading;
using IVsRunningDocumentTable = JetBrains.VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame;

namespace JetBrains.VsIntegration.Interop.Events
{
  /// <summary>
  /// Shell-level component: one instance holds the signals, and its constructor starts forwarding
  /// table events for as long as the given lifetime lives.
  /// </summary>
  [ShellComponent]
  public class VsRunningDocumentTableEvents
  {
    /// <summary>
    /// Fired only from the version 3 OnBeforeSave callback, because the earlier event interfaces do
    /// not define a before-save notification.
    /// </summary>
    public readonly ISignal<EventArgs<VSCOOKIE>> BeforeSave = new Signal<EventArgs<VSCOOKIE>>("BeforeSave");
    public readonly ISignal<EventArgs<VSCOOKIE>> BeforeLastDocumentUnlock = new Signal<EventArgs<VSCOOKIE>>("BeforeLastDocumentUnlock");
    public readonly ISignal<BeforeDocumentWindowShowArgs> BeforeDocumentWindowShow = new Signal<BeforeDocumentWindowShowArgs>("BeforeDocumentWindowShow");
    public readonly ISignal<EventArgs<VSCOOKIE>> AfterSave = new Signal<EventArgs<VSCOOKIE>>("AfterSave");
    public readonly ISignal<EventArgs<VSCOOKIE>> AfterFirstDocumentLock = new Signal<EventArgs<VSCOOKIE>>("AfterFirstDocumentLock");
    /// <summary>
    /// Carries no payload; the cookie and frame passed by the shell are dropped before firing.
    /// </summary>
    public readonly ISimpleSignal AfterDocumentWindowHide = new SimpleSignal("AfterDocumentWindowHide");
    /// <summary>
    /// Fired from the version 2 and version 3 Ex callbacks only; plain attribute-change callbacks
    /// do not reach this signal.
    /// </summary>
    public readonly ISignal<AfterAttributeExChangeEventArgs> AfterAttributeChangeEx = new Signal<AfterAttributeExChangeEventArgs>("AfterAttributeChangeEx");

    public VsRunningDocumentTableEvents(Lifetime lifetime, IVsRunningDocumentTable vsRunningDocumentTable)
    {
      // The registration returned by the advise call is given to the lifetime, so it is disposed
      // when the lifetime ends and the sink is detached together with the component.
      lifetime.AddDispose(vsRunningDocumentTable.AdviseRunningDocTableEventsInternal(new VsRunningDocEvents(this)));
    }

    #region AfterAttributeChangeEx Event Args
    /// <summary>
    /// Describes one attribute change, such as a rename or a move between hierarchies, by pairing
    /// the old and new hierarchy item and document moniker with the changed attribute flags.
    /// </summary>
    public class AfterAttributeExChangeEventArgs
    {
      public readonly VSCOOKIE DocCookie;
      public readonly VSRDTATTRIB Attribs;

      /// <summary>
      /// Null when the shell passes no old hierarchy; the sink then ignores the old item id.
      /// </summary>
      [CanBeNull]
      public readonly VsHierarchyItem HierOld;

      public readonly string MonikerDocOld;

      public readonly VsHierarchyItem HierNew;
      public readonly string MonikerDocNew;

      public AfterAttributeExChangeEventArgs(VSCOOKIE docCookie, VSRDTATTRIB attribs,
        VsHierarchyItem hierOld, string monikerDocOld, VsHierarchyItem hierNew, string monikerDocNew)
      {
        // The cookie is checked here rather than in each subscriber, so every listener receives a
        // cookie that has already passed AssertValid.
        docCookie.AssertValid();
        DocCookie = docCookie;
        Attribs = attribs;

        HierOld = hierOld;
        MonikerDocOld = monikerDocOld;

        HierNew = hierNew;
        MonikerDocNew = monikerDocNew;
      }
    }
    #endregion

    #region BeforeDocumentWindowShow event args

    /// <summary>
    /// Being a struct, this can exist as a default value that no constructor has filled; the
    /// getters below detect that case instead of returning zeros and nulls.
    /// </summary>
    public struct BeforeDocumentWindowShowArgs
    {
      private readonly VSCOOKIE myDocCookie;
      /// <summary>
      /// Nullable only to mark an unfilled default struct: the constructor always stores a value
      /// here, so null means the constructor never ran.
      /// </summary>
      private readonly bool? myIsFirstShow;
      private readonly IVsWindowFrame myFrame;

      public BeforeDocumentWindowShowArgs(VSCOOKIE vscookie, bool isFirstShow, IVsWindowFrame frame)
      {
        vscookie.AssertValid();
        frame.AssertNotNull();
        myDocCookie = vscookie;
        myIsFirstShow = isFirstShow;
        myFrame = frame;
      }

      public VSCOOKIE DocCookie
      {
        get { 
          // Asserted again on read so that a default instance fails at the point of use, not later
          // inside a consumer.
          myDocCookie.AssertValid();
          return myDocCookie; 
        }
      }

      public IVsWindowFrame Frame
      {
        get { 
          // A default instance has a null frame, and this assertion catches it on access.
          myFrame.AssertNotNull();
          return myFrame;
        }
      }

      public bool IsFirstShow
      {
        get {
          var isFirstShow = myIsFirstShow;
          // Throws rather than guessing, since false would look like a valid answer for a default
          // instance.
          if (isFirstShow == null) 
            throw new InvalidOperationException("The args structure is missing a value.");

          return myIsFirstShow.Value; 
        }
      }
    }
    #endregion

    /// <summary>
    /// Sink registered with the running document table. Each interface version is implemented
    /// explicitly, so whichever version the shell calls through, the same owner signal fires with
    /// the same arguments.
    /// </summary>
    private class VsRunningDocEvents : IVsRunningDocTableEvents3, IVsRunningDocTableEvents2, IVsRunningDocTableEvents
    {
      private readonly VsRunningDocumentTableEvents _owner;

      public VsRunningDocEvents([NotNull] VsRunningDocumentTableEvents owner)
      {
        // Every callback dereferences the owner, so a null owner is rejected at construction
        // instead of on the first event.
        if (owner == null) throw new ArgumentNullException("owner");
        _owner = owner;
      }

      /// <summary>
      /// Plain attribute changes are ignored; attribute changes reach subscribers only through the
      /// Ex callbacks, which also carry the old and new hierarchy and moniker.
      /// </summary>
      int IVsRunningDocTableEvents.OnAfterAttributeChange(uint docCookie, uint grfAttribs)
      {
        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents2.OnAfterAttributeChange(uint docCookie, uint grfAttribs)
      {
        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnAfterAttributeChange(uint docCookie, uint grfAttribs)
      {
        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents2.OnAfterAttributeChangeEx(
        uint docCookie,
        uint grfAttribs,
        IVsHierarchy pHierOld,
        uint itemidOld,
        string pszMkDocumentOld,
        IVsHierarchy pHierNew,
        uint itemidNew,
        string pszMkDocumentNew
        )
      {
        // Building the arguments happens inside the try as well, so a failing cookie assertion is
        // logged just like a subscriber exception, and the shell still gets S_OK.
        try
        {
          // Either hierarchy item becomes null when the shell passes a null hierarchy. For
          // example, with pHierOld null, HierOld is null and itemidOld is never read, while
          // pszMkDocumentOld is passed through as given.
          _owner.AfterAttributeChangeEx.Fire(new AfterAttributeExChangeEventArgs(
            (VSCOOKIE)docCookie, (VSRDTATTRIB)grfAttribs,
            pHierOld == null ? null : new VsHierarchyItem(pHierOld, (VSITEMID)itemidOld),
            pszMkDocumentOld,
            pHierNew == null ? null : new VsHierarchyItem(pHierNew, (VSITEMID)itemidNew),
            pszMkDocumentNew));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnAfterAttributeChangeEx(
        uint docCookie,
        uint grfAttribs,
        IVsHierarchy pHierOld,
        uint itemidOld,
        string pszMkDocumentOld,
        IVsHierarchy pHierNew,
        uint itemidNew,
        string pszMkDocumentNew
        )
      {
        try
        {
          // Same mapping as the version 2 callback, so subscribers cannot tell which interface
          // version delivered the change.
          _owner.AfterAttributeChangeEx.Fire(new AfterAttributeExChangeEventArgs(
            (VSCOOKIE)docCookie, (VSRDTATTRIB)grfAttribs,
            pHierOld == null ? null : new VsHierarchyItem(pHierOld, (VSITEMID)itemidOld),
            pszMkDocumentOld,
            pHierNew == null ? null : new VsHierarchyItem(pHierNew, (VSITEMID)itemidNew),
            pszMkDocumentNew));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      int IVsRunningDocTableEvents.OnAfterDocumentWindowHide(uint docCookie, Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pFrame)
      {
        try
        {
          // Fires without arguments, so subscribers learn only that some document window was
          // hidden, not which one.
          _owner.AfterDocumentWindowHide.Fire();
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents2.OnAfterDocumentWindowHide(uint docCookie, Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pFrame)
      {
        try
        {
          _owner.AfterDocumentWindowHide.Fire();
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnAfterDocumentWindowHide(uint docCookie, Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pFrame)
      {
        try
        {
          _owner.AfterDocumentWindowHide.Fire();
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      int IVsRunningDocTableEvents.OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType,
        uint dwReadLocksRemaining, uint dwEditLocksRemaining)
      {
        try
        {
          // Only the cookie is forwarded; the lock type and remaining read and edit lock counts
          // are discarded.
          _owner.AfterFirstDocumentLock.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents2.OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType,
        uint dwReadLocksRemaining, uint dwEditLocksRemaining)
      {
        try
        {
          _owner.AfterFirstDocumentLock.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType,
        uint dwReadLocksRemaining, uint dwEditLocksRemaining)
      {
        try
        {
          _owner.AfterFirstDocumentLock.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      int IVsRunningDocTableEvents.OnAfterSave(uint docCookie)
      {
        try
        {
          _owner.AfterSave.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents2.OnAfterSave(uint docCookie)
      {
        try
        {
          _owner.AfterSave.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnAfterSave(uint docCookie)
      {
        try
        {
          _owner.AfterSave.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow,
        Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pFrame)
      {
        try
        {
          // The integer flag is converted with ToBool, and the raw frame is wrapped in the shim
          // frame type that the argument struct expects.
          _owner.BeforeDocumentWindowShow.Fire(new BeforeDocumentWindowShowArgs(
              (VSCOOKIE)docCookie, fFirstShow.ToBool(), new IVsWindowFrame { Raw = pFrame }));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents2.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow,
        Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pFrame)
      {
        try
        {
          _owner.BeforeDocumentWindowShow.Fire(new BeforeDocumentWindowShowArgs(
              (VSCOOKIE)docCookie, fFirstShow.ToBool(), new IVsWindowFrame { Raw = pFrame }));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow,
        Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame pFrame)
      {
        try
        {
          _owner.BeforeDocumentWindowShow.Fire(new BeforeDocumentWindowShowArgs(
              (VSCOOKIE)docCookie, fFirstShow.ToBool(), new IVsWindowFrame { Raw = pFrame }));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType,
        uint dwReadLocksRemaining, uint dwEditLocksRemaining)
      {
        try
        {
          // As with the first lock, subscribers receive only the cookie, not the lock type or the
          // remaining lock counts.
          _owner.BeforeLastDocumentUnlock.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents2.OnBeforeLastDocumentUnlock(uint docCookie,
        uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
      {
        try
        {
          _owner.BeforeLastDocumentUnlock.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnBeforeLastDocumentUnlock(uint docCookie,
        uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
      {
        try
        {
          _owner.BeforeLastDocumentUnlock.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        return VSConstants.S_OK;
      }

      [Guard(Rgc.Any)]
      int IVsRunningDocTableEvents3.OnBeforeSave(uint docCookie)
      {
        try
        {
          // The cookie is cast directly; it is not validated here before subscribers see it.
          _owner.BeforeSave.Fire(new EventArgs<VSCOOKIE>((VSCOOKIE)docCookie));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
        // S_OK is returned even when a subscriber threw, so a failure in a listener never reaches
        // the save operation as an error result.
        return VSConstants.S_OK;
      }
    }
  }
}
