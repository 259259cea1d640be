using Std97 = Microsoft.VisualStudio.VSConstants.VSStd97CmdID;

namespace JetBrains.VsIntegration.TextControl
{
  /// <summary>
  /// The editing commands of the IDE's standard 97 command set (ids as the SDK gives them) that the text
  /// control takes over, each marked with the text control action it runs (see <see cref="VsEditorCommands"/>).
  /// </summary>
  public enum VSStd97CmdID
  {
    [TextControlAction("Cut")] Cut = Std97.Cut,
    [TextControlAction("Copy")] Copy = Std97.Copy,
    [TextControlAction("Paste")] Paste = Std97.Paste,
    [TextControlAction("Undo")] Undo = Std97.Undo,
    [TextControlAction("Redo")] Redo = Std97.Redo,
    [TextControlAction("SelectAll")] SelectAll = Std97.SelectAll
  }
}
