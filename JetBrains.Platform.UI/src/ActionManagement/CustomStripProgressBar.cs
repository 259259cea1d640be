/*
 * A ToolStrip progress bar with the same display settings as the custom label, exposing Value,
 * Minimum, Maximum and the hosted ProgressBar through explicit ICustomStripProgressBar members.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.ActionManagement
{
  internal class CustomStripProgressBar : ToolStripProgressBar, ICustomStripProgressBar
  {
    public CustomStripProgressBar()
      : base()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Stored in the item's ForeColor, so reading it returns ForeColor.
    /// </summary>
    public Color ProgressColor
    {
      get { return ForeColor; }
      set { ForeColor = value; }
    }

    private void InitializeComponent()
    {
      DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
      TextAlign = ContentAlignment.MiddleRight;
      Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
      ImageTransparentColor = Color.Magenta;
    }


    int ICustomStripProgressBar.Value
    {
      get { return Value; }
      set { Value = value; }
    }

    int ICustomStripProgressBar.Minimum
    {
      get { return Minimum; }
      set { Minimum = value; }
    }

    int ICustomStripProgressBar.Maximum
    {
      get { return Maximum; }
      set { Maximum = value; }
    }

    ProgressBar ICustomStripProgressBar.ProgressBar
    {
      get { return ProgressBar; }
    }
  }
}
