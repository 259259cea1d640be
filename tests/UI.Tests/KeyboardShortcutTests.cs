/*
 * Binds a shortcut parsed from "Control+Shift+G" to the UITests.Greet action in the VS scheme,
 * builds a menu from the UITests.Menu group, and checks that the Greet item displays
 * "Ctrl+Shift+G". Every step runs in the callback given to TestProduct.InProduct, which returns
 * the displayed string for the assert.
 */
using System.Linq;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.UI.ActionSystem.ShortcutManager;
using JetBrains.Util;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// A shortcut read as the action loader reads an Actions.xml shortcut keeps its modifiers: the action's menu item
  /// shows them.
  /// </summary>
  public class KeyboardShortcutTests
  {
    [Fact]
    public void AMenuItemShowsTheModifiersOfItsActionsShortcut()
    {
      var shown = TestProduct.InProduct(container =>
      {
        var manager = container.GetComponent<IActionManager>();
        var barManager = container.GetComponent<IActionBarManager>();
        var greet = manager.GetExecutableAction("UITests.Greet");
        barManager.ShortcutManager.SelectShortcutScheme(ShortcutScheme.VS);
        barManager.ShortcutManager.AddShortcut(ShortcutScheme.VS, greet, ShortcutScope.Global, ShortcutUtil.ParseKeyboardShortcut("Control+Shift+G"));

        // Single fails the test if no item, or more than one, is titled Greet, and the menu is
        // disposed only after that text is read.
        var menu = (MenuStrip) barManager.CreateActionMenu(manager.GetActionGroup("UITests.Menu"), () => EmptyList<IDataRule>.InstanceList);
        using (menu)
          return menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Greet").ShortcutKeyDisplayString;
      });

      Assert.Equal("Ctrl+Shift+G", shown);
    }
  }
}
