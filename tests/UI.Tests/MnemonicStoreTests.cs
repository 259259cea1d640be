using System.IO;
using JetBrains.DataFlow;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.Util;
using Xunit;

namespace UI.Tests
{
  public class MnemonicStoreTests
  {
    /// <summary>
    /// A menu's items get their mnemonics as JetPopupMenu joins them: the document's store watches the items
    /// filter's output. A manual letter already taken is skipped, and the item gets a free letter of its own.
    /// </summary>
    [Fact]
    public void AManualMnemonicAlreadyTakenIsSkippedWithoutAnError()
    {
      var log = new StringWriter();
      using (Logger.AppendListener(new TextWriterLogEventListener(log)))
        Lifetimes.Using(lifetime =>
        {
          var document = new JetPopupMenuDoc(lifetime, null);
          var items = new MenuItemsFilter(lifetime, "Items").OutputItems;
          document.Mnemonics.Watch(lifetime, items);
          var save = new JetPopupMenuItem("Save", new MenuItemDescriptor("Save") {Mnemonic = "S"});
          var saveAll = new JetPopupMenuItem("Save All", new MenuItemDescriptor("Save All") {Mnemonic = "S"});
          items.Add(save);
          items.Add(saveAll);
          Assert.Equal('S', save.Mnemonic);
          Assert.Equal('A', saveAll.Mnemonic);
        });
      Assert.DoesNotContain("is already assigned", log.ToString());
    }
  }
}
