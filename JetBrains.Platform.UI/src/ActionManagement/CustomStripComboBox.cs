/*
 * Exposes a tool-strip combo box through ICustomStripComboBox by forwarding the hosted ComboBox
 * and Width to the base ToolStripComboBox.
 */
using System.Windows.Forms;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Provides context strip combo box
  /// </summary>
  internal class CustomStripComboBox : ToolStripComboBox, ICustomStripComboBox, ICustomStripItem
  {
    public CustomStripComboBox()
    {}

    #region ICustomStripComboBox Members

    ComboBox ICustomStripComboBox.ComboBox
    {
      get { return ComboBox; }
    }

    int ICustomStripComboBox.Width
    {
      get { return Width; }
      set { Width = value; }
    }
    #endregion
  }
}
