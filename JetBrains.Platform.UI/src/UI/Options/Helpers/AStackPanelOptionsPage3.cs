/*
 * Options page built on AOptionsPage that lays out its content in a separate top-down flow panel
 * owned by the given lifetime, using the same layout settings as AStackPanelOptionsPage.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;

namespace JetBrains.UI.Options.Helpers
{
  public abstract class AStackPanelOptionsPage3 : AOptionsPage
  {
    protected AStackPanelOptionsPage3(Lifetime lifetime, string pid, FontsManager fontsManager)
      :base(lifetime, pid)
    {
      Stack = new FlowLayoutPanel();
      lifetime.AddDispose(Stack);

      Stack.FlowDirection = FlowDirection.TopDown;
      Stack.AutoSize = true;
      Stack.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Stack.WrapContents = false;
      Stack.Size = new Size(640, 480);
      Stack.Font = (Font)fontsManager.DialogFont.Value;
      Stack.Dock = DockStyle.Fill;
      Stack.AutoScroll = true;
      Stack.Padding += new Padding(7, 10, 0, 0);
      // Replaces the wrapper around the page that the base constructor set, so hosts get the panel
      // as the page control.
      Control = Stack;
    }

    public FlowLayoutPanel Stack { get; private set; }

    public Control.ControlCollection Controls
    {
      get
      {
        return Stack.Controls;
      }
    }
  }
}
