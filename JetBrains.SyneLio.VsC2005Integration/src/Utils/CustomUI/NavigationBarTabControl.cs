using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.Utils.CustomUI
{
  /// <summary>
  /// Tabs as a bar of buttons (icon above caption) on the left; the selected tab's control fills the rest.
  /// </summary>
  public class NavigationBarTabControl : UserControl
  {
    private readonly ToolStrip myBar = new ToolStrip {Dock = DockStyle.Left, LayoutStyle = ToolStripLayoutStyle.VerticalStackWithOverflow, GripStyle = ToolStripGripStyle.Hidden};
    private readonly Panel myContent = new Panel {Dock = DockStyle.Fill};
    private readonly List<Control> myTabs = new List<Control>();
    private int mySelectedItem = -1;

    /// <summary>
    /// Raised with the previous and the new index when the selected tab changes.
    /// </summary>
    public event Action<int, int> OnSelectionChanged;

    public NavigationBarTabControl()
    {
      Controls.Add(myContent);
      Controls.Add(myBar);
    }

    /// <summary>
    /// Adds a tab and returns its index.
    /// </summary>
    public int AddTab([CanBeNull] Image image, [NotNull] string caption, [NotNull] Control content)
    {
      int index = myTabs.Count;
      myTabs.Add(content);
      content.Dock = DockStyle.Fill;
      content.Visible = false;
      myContent.Controls.Add(content);
      myBar.Items.Add(new ToolStripButton(caption, image, (sender, args) => SelectedItem = index) {TextImageRelation = TextImageRelation.ImageAboveText});
      return index;
    }

    /// <summary>
    /// The index of the shown tab, -1 for none.
    /// </summary>
    public int SelectedItem
    {
      get { return mySelectedItem; }
      set
      {
        if (value == mySelectedItem || value >= myTabs.Count) return;
        int old = mySelectedItem;
        mySelectedItem = value;
        for (int i = 0; i < myTabs.Count; i++)
        {
          myTabs[i].Visible = i == value;
          ((ToolStripButton) myBar.Items[i]).Checked = i == value;
        }
        if (OnSelectionChanged != null)
          OnSelectionChanged(old, value);
      }
    }
  }
}
