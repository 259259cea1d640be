/*
 * Wraps a reversible action as a pair of OLE undo units that hand control back and forth. An
 * UndoRedoUnit owns one undo unit and one redo unit. When the manager runs either one, it applies
 * the change and adds the other to the manager, so undo and redo alternate. HandlersUndoRedoUnit
 * passes each step on to a set of handlers. UndoUnitUtil lists a manager's undoable units and
 * reads their descriptions. VsOleUndoManagerFactory creates a standalone undo manager through the
 * local registry.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Application;
using JetBrains.VsIntegration.Application;
using System.Runtime.InteropServices;

namespace JetBrains.VsIntegration.UndoManager
{
  public abstract class UndoRedoUnit
  {
    private readonly RedoUnit myRedoUnit;
    private readonly UndoUnit myUndoUnit;

    protected UndoRedoUnit()
    {
      myUndoUnit = new UndoUnit(this);
      myRedoUnit = new RedoUnit(this);
    }

    /// <summary>
    /// With a manager, the undo unit is added before Do runs, so the change is already recorded
    /// when it is applied. With null, DoWithoutUndoManager runs instead, and by default that just
    /// calls Do.
    /// </summary>
    public void Do([CanBeNull] IOleUndoManager manager)
    {
      if (manager != null)
      {
        manager.Add(myUndoUnit);
        Do();
        return;
      }
      DoWithoutUndoManager();
    }

    /// <summary>
    /// By default, performing the action the first time is the same as redoing it.
    /// </summary>
    protected virtual void Do() { Redo(); }
    protected virtual void DoWithoutUndoManager()
    {
      Do();
    }

    private class RedoUnit : UndoUnitBase
    {
      private readonly UndoRedoUnit myUnit;

      public RedoUnit(UndoRedoUnit unit)
      {
        myUnit = unit;
      }

      /// <summary>
      /// The manager calls this on redo. It reapplies the change and then adds the paired undo
      /// unit, so the next undo can revert it again.
      /// </summary>
      public override void Do(IOleUndoManager pUndoManager)
      {
        myUnit.Redo();
        if (pUndoManager != null)
        {
          pUndoManager.Add(myUnit.myUndoUnit);
        }
      }

      protected override string Description
      {
        get { return myUnit.Description; }
      }
    }

    private class UndoUnit : UndoUnitBase
    {
      private readonly UndoRedoUnit myUnit;

      public UndoUnit(UndoRedoUnit unit)
      {
        myUnit = unit;
      }

      /// <summary>
      /// The manager calls this on undo. It reverts the change and then adds the paired redo unit,
      /// so the action can be redone.
      /// </summary>
      public override void Do(IOleUndoManager pUndoManager)
      {
        myUnit.Undo();
        if (pUndoManager != null)
        {
          pUndoManager.Add(myUnit.myRedoUnit);
        }
      }

      protected override string Description
      {
        get { return myUnit.UndoDescription; }
      }
    }

    protected abstract string Description { get; }
    /// <summary>
    /// The undo unit reports this text, which falls back to Description.
    /// </summary>
    protected virtual string UndoDescription { get { return Description; } }
    protected abstract void Redo();
    protected abstract void Undo();
  }

  public class HandlersUndoRedoUnit : UndoRedoUnit
  {
    private readonly IUndoRedoHandler[] myHandlers;

    public HandlersUndoRedoUnit(IUndoRedoHandler[] handlers)
    {
      myHandlers = handlers;
    }

    protected override string Description
    {
      get { return "General undo-redo handler"; }
    }

    /// <summary>
    /// Each handler call is wrapped in Logger.Catch, so an exception from one handler is logged and
    /// the remaining handlers still run; Redo and Undo follow the same pattern.
    /// </summary>
    protected override void Do()
    {
      myHandlers.ForEach(handler => Logger.Catch(handler.Do));
    }

    protected override void Redo()
    {
      myHandlers.ForEach(handler => Logger.Catch(handler.Redo));
    }

    protected override void Undo()
    {
      myHandlers.ForEach(handler => Logger.Catch(handler.Undo));
    }
  }

  public static class UndoUnitUtil
  {
    /// <summary>
    /// Yields lazily. If EnumUndoable fails with COM error code 0x8000FFFF, the error is logged
    /// silently and nothing is yielded; any other COM error is rethrown to the caller.
    /// </summary>
    [NotNull]
    public static IEnumerable<IOleUndoUnit> EnumerateUndoUnits([NotNull] this IOleUndoManager undoManager)
    {
      if (undoManager == null)
        throw new ArgumentNullException("undoManager");
      IEnumOleUndoUnits units = null;
      try
      {
        undoManager.EnumUndoable(out units);
      }
      catch (COMException e)
      {
        if (e.ErrorCode == unchecked((int)0x8000FFFF))
          Logger.LogExceptionSilently(e);
        else
          throw;
      }

      if (units == null)
        yield break;
      // Asks for one unit per Next call and loops until Next reports zero units received.
      uint objectsToReceive = 1;
      var pieOleUndoUnit = new IOleUndoUnit[objectsToReceive];
      uint objectsReceived;
      do
      {
        try
        {
          units.Next(objectsToReceive, pieOleUndoUnit, out objectsReceived);
        }
        catch (InvalidCastException e)
        {
          Logger.LogExceptionSilently(e);
          yield break;
        }
        for (int index = 0; index < objectsReceived; index++)
        {
          yield return pieOleUndoUnit[index];
        }
      }
      while (objectsReceived != 0);

      // Releases the enumerator's runtime wrapper after Next reports no more units.
      Marshal.FinalReleaseComObject(units);
    }

    public static string GetDescription([NotNull] this IOleUndoUnit undoUnit)
    {
      if (undoUnit == null)
        throw new ArgumentNullException("undoUnit");
      string desc;
      undoUnit.GetDescription(out desc);
      return desc;
    }
  }

  [ShellComponent]
  public class VsOleUndoManagerFactory
  {
    private readonly ILocalRegistry2 myLocalRegistry2;
    private readonly RawVsServiceProvider myRawVsServiceProvider;

    public VsOleUndoManagerFactory(ILocalRegistry2 localRegistry2, RawVsServiceProvider rawVsServiceProvider)
    {
      myLocalRegistry2 = localRegistry2;
      myRawVsServiceProvider = rawVsServiceProvider;
    }

    /// <summary>
    /// Creates the undo-history COM object by its class id and sites it on the Visual Studio
    /// service provider. It returns null if creation fails or the object is not an IOleUndoManager.
    /// </summary>
    public IOleUndoManager TryCreateUndoManager()
    {
      ILocalRegistry myLocalRegistry = myLocalRegistry2;
      var IID_IUnknown = typeof(IOleUndoManager).GUID;
      var CLSID_UndoHistory = new Guid("C964830F-91A0-11D0-B14C-0000F8041356");

      var iunknown = IntPtr.Zero;
      try
      {
        var result = myLocalRegistry.CreateInstance(CLSID_UndoHistory, null, ref IID_IUnknown, 1, out iunknown);
        if (ErrorHandler.Succeeded(result))
        {
          var undoManager = Marshal.GetObjectForIUnknown(iunknown) as IOleUndoManager;
          if (undoManager == null)
            return null;
          ((IObjectWithSite)undoManager).SetSite(myRawVsServiceProvider.Value);
          return undoManager;
        }
      }
      finally 
      { 
        // Releases the raw pointer from CreateInstance; the wrapper from GetObjectForIUnknown
        // holds its own reference, so the returned manager stays valid.
        if (iunknown != IntPtr.Zero) 
          Marshal.Release(iunknown); 
      }

      return null;
    }
  }
}
