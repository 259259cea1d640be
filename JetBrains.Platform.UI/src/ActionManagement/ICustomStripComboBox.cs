/*
 * Custom strip item wrapping a WinForms ComboBox, with a settable width.
 */
using System.Windows.Forms;

namespace JetBrains.ActionManagement
{
  public interface ICustomStripComboBox : ICustomStripItem
  {
    ComboBox ComboBox { get; }
    int Width { set; get; }
  }
}
