/*
 * Declares a data-context key under which an OLE undo manager can be published and looked up by
 * other components.
 */
namespace JetBrains.VsIntegration.UndoManager
{
  using JetBrains.Application.DataContext;
  using Microsoft.VisualStudio.OLE.Interop;

  public abstract class DataConstants : JetBrains.Application.DataContext.DataConstants
  {
    public static readonly DataConstant<IOleUndoManager> OleUndoManager = new DataConstant<IOleUndoManager>("OleUndoManager");
  }
}
