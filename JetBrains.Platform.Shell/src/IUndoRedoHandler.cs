namespace JetBrains.Application
{
  /// <summary>
  /// A step of an undoable command: done once, then undone and redone as the user asks.
  /// </summary>
  public interface IUndoRedoHandler
  {
    void Do();
    void Undo();
    void Redo();
  }
}
