using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.OLE.Interop;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DocumentModel
{
  /// <summary>
  /// Collects undo units pushed while it is open and replays them as one undo step; constructing it
  /// opens it on the manager, and Dispose closes it with commit.
  /// </summary>
  public class ParentUndoUnit : IOleParentUndoUnit, IOleUndoUnit, IDisposable
  {
    private readonly IOleUndoManager myUndoManager;
    private readonly string myDescription;
    private readonly Stack<IOleUndoUnit> myUndoUnits = new Stack<IOleUndoUnit>();
    private IOleParentUndoUnit myOpenChildUnit;

    public ParentUndoUnit(IOleUndoManager undoManager, string description)
    {
      myUndoManager = undoManager;
      myDescription = description;
      undoManager.Open(this);
    }

    public virtual void Do(IOleUndoManager pUndoManager)
    {
      // The redo unit is opened before replaying, so units added by the replayed actions land in
      // it rather than in the manager's top level.
      var redoUnit = CreateRedoUnit(pUndoManager);
      try
      {
        // Stack enumeration runs from the most recently added unit to the first, which reverses
        // the recorded order as undo requires.
        foreach (var unit in myUndoUnits)
          unit.Do(pUndoManager);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }
      finally
      {
        // Always close the unit (Fixes a bug where an document had
        // been renamed and after a SVN update the undo/redo-stack
        // got corrupted and caused a VS-crash)
        pUndoManager.Close(redoUnit, 1);
      }
    }

    /// <summary>
    /// Subclasses override this so that redo produces a unit of their own type.
    /// </summary>
    protected virtual ParentUndoUnit CreateRedoUnit(IOleUndoManager pUndoManager)
    {
      return new ParentUndoUnit(pUndoManager, myDescription);
    }


    #region IOleUndoUnit implementation

    public void GetDescription(out string pBstr)
    {
      pBstr = myDescription;
    }

    public void GetUnitType(out Guid pClsid, out int plID)
    {
      pClsid = GetType().GUID;
      // The hash code stands in for the per-instance id, so two units compare equal only when they
      // are the same object.
      plID = GetHashCode();
    }

    public void OnNextAdd()
    {
    }

    #endregion


    #region IOleParentUndoUnit implementation

    public void Open(IOleParentUndoUnit pPUU)
    {
      // Only one nested child can be open at a time; a second Open without a Close is rejected.
      if (myOpenChildUnit != null)
        throw new InvalidOperationException("There is already an open child unit");

      myOpenChildUnit = pPUU;
    }

    public int Close(IOleParentUndoUnit pPUU, int fCommit)
    {
      // Returns S_FALSE when no child is open, and E_INVALIDARG when the unit given is neither the
      // open child nor open within it.
      if (myOpenChildUnit == null)
        return 1;
      if (pPUU != myOpenChildUnit)
      {
        int hr = myOpenChildUnit.Close(pPUU, fCommit);
        return hr == 1 ? unchecked((int) 0x80070057) : hr;
      }

      if (fCommit != 0)
        Add((IOleUndoUnit) pPUU);
      myOpenChildUnit = null;

      return 0;
    }

    public void Add(IOleUndoUnit pUU)
    {
      // The previous top is told about the new addition only after the push, and only if the stack
      // was not empty.
      IOleUndoUnit topOfUndoStack = myUndoUnits.Count > 0 ? myUndoUnits.Peek() : null;
      myUndoUnits.Push(pUU);
      if (topOfUndoStack != null)
        topOfUndoStack.OnNextAdd();
    }

    /// <summary>
    /// Tries to find the given unit in this parent unit
    /// </summary>
    /// <param name="pUU"></param>
    /// <returns>S_OK if found, S_FALSE if not</returns>
    public int FindUnit(IOleUndoUnit pUU)
    {
      foreach(IOleUndoUnit unit in myUndoUnits)
        if (unit == pUU)
          return 0;
      // Direct children are checked first; only then is the search made recursively through nested
      // parent units.
      foreach(IOleUndoUnit unit in myUndoUnits)
      {
        IOleParentUndoUnit parentUnit = unit as IOleParentUndoUnit;
        if (parentUnit != null && parentUnit.FindUnit(pUU) == 0)
          return 0;
      }

      return 1;
    }

    #endregion


    #region IOleParentUndoUnit implementation

    public void GetParentState(out uint pdwState)
    {
      pdwState = 0;
    }

    #endregion

    public void Dispose()
    {
      myUndoManager.Close(this, 1);
    }
  }
}
