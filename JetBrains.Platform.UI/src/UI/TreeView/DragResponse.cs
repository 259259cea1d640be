/*
 * Holds the drag-and-drop effects a tree target allows for dropping before, after or into a node;
 * Empty allows none of the three.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace JetBrains.UI.TreeView
{
    public class DragResponse
    {
        public static readonly DragResponse Empty =
          new DragResponse
            {
              BeforeEffects = DragDropEffects.None,
              AfterEffects = DragDropEffects.None,
              IntoEffects = DragDropEffects.None
            };

        public DragDropEffects BeforeEffects { get; set; }
        public DragDropEffects AfterEffects { get; set; }
        public DragDropEffects IntoEffects { get; set; }
    }
}
