/*
 * Defines how far a tree panel supports a preview pane, and the commands a panel offers: expanding
 * or collapsing all nodes, showing and orienting the preview, and focusing a node.
 */
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.TreeModels;

namespace JetBrains.IDE.TreeBrowser
{
  public enum PreviewSupport
  {
    NotSupported, Supported, SupportedAndVisibleByDefault, Virtual
  }

  public interface ITreePanelActions
  {
    void ExpandAll();
    void CollapseAll();

    bool PreviewSupported { get; }
    bool PreviewVisible { get; set; }
    Orientation PreviewOrientation { get; set; }
    string PreviewActionName { get; }

    void FocusOn([CanBeNull] TreeModelNode node);
  }
}
