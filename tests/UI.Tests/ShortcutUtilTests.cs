using System.Linq;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// Visual Studio's key bindings ("Ctrl+-" is the main minus key, "Ctrl+Num -" the numpad one) read into shortcuts
  /// and written back.
  /// </summary>
  public class ShortcutUtilTests
  {
    [Fact]
    public void TheMainAndTheNumpadMinusKeepTheirKeysBetweenBindingsAndShortcuts()
    {
      var main = ShortcutUtil.BindingsToShortcut("Ctrl+-");
      var numpad = ShortcutUtil.BindingsToShortcut("Ctrl+Num -");

      Assert.Equal(Keys.OemMinus, main.KeyboardShortcuts.Single().Key);
      Assert.Equal(Keys.Subtract, numpad.KeyboardShortcuts.Single().Key);
      Assert.Equal("Ctrl+-", main.GetBindingsString());
      Assert.Equal("Ctrl+Num -", numpad.GetBindingsString());
    }
  }
}
