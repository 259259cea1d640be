/*
 * Saves and restores the preview pane's visibility, orientation and splitter position; each load
 * takes a fallback value, and splitter positions are kept per orientation.
 */
using System.Windows.Forms;

namespace JetBrains.IDE.TreeBrowser
{
  public interface ITreeModelBrowserPanelPersistance
  {
    bool LoadPreviewVisible(bool def);
    void SavePreviewVisible(bool value);

    void SavePreviewOrientation(Orientation value);
    Orientation LoadPreviewOrientation(Orientation def);

    int LoadPreviewSplitterPosition(Orientation orientation, int def);
    void SavePreviewSplitterPosition(Orientation orientation, int value);
  }
}
