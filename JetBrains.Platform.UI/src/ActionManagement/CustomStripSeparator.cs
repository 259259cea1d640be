/*
 * A plain ToolStrip separator that only adds the ICustomStripSeparator interface.
 */
using System.Windows.Forms;

namespace JetBrains.ActionManagement
{
  internal class CustomStripSeparator : ToolStripSeparator, ICustomStripSeparator
  {
    public CustomStripSeparator()
      : base()
    {
    }
  }
}
