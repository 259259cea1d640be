/*
 * Custom drawing for a tree model node and its view node. It measures the size, draws the content,
 * and draws the selection in a given color, each step receiving render parameters.
 */
using System.Drawing;
using JetBrains.UI.Icons;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.TreeModels;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public interface ICustomModelNodePresenter
  {
    Size Measure(Graphics g, TreeModelNode modelNode, TreeModelViewNode viewNode, RenderParams renderParams);

    void Draw(Graphics g, Rectangle bounds, TreeModelNode modelNode,
      TreeModelViewNode viewNode, RenderParams renderParams);

    void DrawSelection(Graphics g, Rectangle bounds, TreeModelNode modelNode,
      TreeModelViewNode viewNode, Color selectionColor, RenderParams renderParams);
  }
}
