/*
 * A ToolStrip label that shows both image and text, with the text at middle right and magenta
 * image pixels drawn as transparent.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.ActionManagement
{
  internal class CustomStripLabel : ToolStripLabel, ICustomStripLabel
  {
    public CustomStripLabel(string title, Image image)
      : base(title, image)
    {
      InitializeComponent();
    }

    private void InitializeComponent()
    {
      DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
      TextAlign = ContentAlignment.MiddleRight;
      Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
      ImageTransparentColor = Color.Magenta;
    }
  }
}
