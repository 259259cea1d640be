/*
 * Dialog window wrapping the picker control: it exposes the control's colour, finds an owner and
 * closes with a true DialogResult on OK.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using JetBrains.Util;

#region

using JetBrains.Util.Special;
using Button = System.Windows.Controls.Button;

#endregion

namespace JetBrains.UI.Avalon.Src.Controls.ColorPickerDialog
{
  public partial class ColorPickerDialog : Window
  {
    public Color SelectedColor
    {
      get { return myPicker.SelectedColor; }
      set { myPicker.SelectedColor = value; }
    }

    public ColorPickerDialog()
    {
      InitializeComponent();
      var owner = GeneralUtil.IfNotNull(System.Windows.Application.Current, a => a.MainWindow);
      if (!Equals(owner))
      {
        Owner = owner;
      }

      // With no application main window, falls back to the process main window handle as native
      // owner.
      if (Owner != null)
        return;

      new WindowInteropHelper(this)
        {
          Owner = Process.GetCurrentProcess().MainWindowHandle
        };
    }

    private void OkButtonClick(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
    }
  }
}
