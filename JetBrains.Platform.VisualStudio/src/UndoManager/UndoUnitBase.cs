/*
 * Base for custom OLE undo units: the description comes from the subclass, the unit type is the
 * runtime class's GUID with id 0, and subclasses implement Do.
 */
using System;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.UndoManager
{
  public abstract class UndoUnitBase : IOleUndoUnit
  {
    protected abstract string Description { get; }

    public void GetDescription(out string pBstr)
    {
      pBstr = Description;
    }

    public void GetUnitType(out Guid pClsid, out int plID)
    {
      // GetType returns the concrete subclass, so the reported class id differs per derived type.
      pClsid = this.GetType().GUID;
      plID = 0;
    }

    public void OnNextAdd()
    {
      // do nothing;
    }

    public abstract void Do(IOleUndoManager pUndoManager);
  }
}
