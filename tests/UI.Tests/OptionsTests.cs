/*
 * Registers two option pages for the test product, a section and a greeting page beneath it, and
 * checks how pages are arranged and shown. One test opens the real options dialog inside the test
 * product and reads its page tree and chosen page. The others build an OptionPagesTree from
 * hand-made entities, to check ordering, parent links and automation objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.TreeModels;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Options;
using JetBrains.UI.Options.OptionPages;
using JetBrains.UI.Options.OptionsDialog2;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// The test product's own option pages: a section and a page under it, each with a WinForms control.
  /// </summary>
  [OptionsPage(Pid, "Test Product", null, Sequence = 1)]
  public class TestProductOptionsPage : IOptionsPage
  {
    public const string Pid = "UITestsProduct";

    public TestProductOptionsPage()
    {
      // The control is made once per page instance, and OnOk and ValidatePage accept whatever
      // state it holds.
      Control = new Label { Name = "TestProductPageLabel", Text = "Options of the test product", AutoSize = true };
    }

    public EitherControl Control { get; private set; }
    public string Id { get { return Pid; } }
    public bool OnOk() { return true; }
    public bool ValidatePage() { return true; }
  }

  /// <summary>
  /// ParentId places this page under the section above, and the dialog test expects it as that
  /// section's first child.
  /// </summary>
  [OptionsPage(Pid, "Test Greeting", null, ParentId = TestProductOptionsPage.Pid, Sequence = 1)]
  public class TestGreetingOptionsPage : IOptionsPage
  {
    public const string Pid = "UITestsGreeting";

    public TestGreetingOptionsPage()
    {
      var panel = new FlowLayoutPanel { Name = "TestGreetingPagePanel" };
      panel.Controls.Add(new Label { Text = "Greeting:", AutoSize = true });
      // The dialog test looks the box up by this name with Single, so the name must stay unique
      // across the whole dialog.
      panel.Controls.Add(new TextBox { Name = "TestGreetingBox", Text = "hello", Width = 200 });
      Control = panel;
    }

    public EitherControl Control { get; private set; }
    public string Id { get { return Pid; } }
    public bool OnOk() { return true; }
    public bool ValidatePage() { return true; }
  }

  public class OptionsTests
  {
    /// <summary>
    /// The pages the dialog's tree shows, depth first in the shown order, each indented by two spaces a level. The tree
    /// is a DevExpress tree list underneath, which these tests do not reference, so its nodes are read by reflection.
    /// </summary>
    private static List<string> ShownPages(Control tree)
    {
      var shown = new List<string>();
      AddShownPages((ICollection) tree.GetType().GetProperty("Nodes").GetValue(tree), "", shown);
      return shown;
    }

    private static void AddShownPages(ICollection nodes, string indent, List<string> shown)
    {
      foreach (object node in nodes)
      {
        // Each tree list node maps back to a model node whose data value is the page's descriptor.
        var modelNode = (TreeModelNode) node.GetType().GetMethod("ToModel").Invoke(node, null);
        shown.Add(indent + ((OptionsPageDescriptor) modelNode.DataValue).Id);
        // A node's id is added before its children are walked, so a parent always precedes its
        // subtree.
        AddShownPages((ICollection) node.GetType().GetProperty("Nodes").GetValue(node), indent + "  ", shown);
      }
    }

    [Fact]
    public void TheOptionsDialogOpensAndShowsTheOptionPagesOfTheProductsComponents()
    {
      var shown = TestProduct.InProduct(shell =>
      {
        // The dialog's lifetime is terminated in the finally block, so it ends even when a call
        // inside throws.
        var definition = Lifetimes.Define(EternalLifetime.Instance, "OptionsDialog");
        try
        {
          var dialog = TestWindows.CreateOptionsDialog(shell, definition);
          dialog.Show();
          // Lets queued window messages run before the tree is read.
          Application.DoEvents();
          var treePages = ShownPages(dialog.Controls.Find("OptionsTree", true).Single());
          // After the greeting page is selected and messages are pumped again, the third tuple
          // item checks that its box is visible inside the dialog.
          dialog.CurrentPage = dialog.GetPage(TestGreetingOptionsPage.Pid);
          Application.DoEvents();
          var box = dialog.Controls.Find("TestGreetingBox", true).Single();
          var result = Tuple.Create(dialog.Visible, treePages, box.Visible && box.TopLevelControl == dialog);
          dialog.Close();
          return result;
        }
        finally
        {
          definition.Terminate();
        }
      });
      Assert.True(shown.Item1);
      // The test product's section and its page under it, after the shell's Environment section (sequence 0 before 1).
      var pages = shown.Item2;
      int product = pages.IndexOf(TestProductOptionsPage.Pid);
      // Sequence orders the roots: the shell's environment section must be present and come before
      // the product's section. On failure the message lists every page.
      Assert.True(product > pages.IndexOf(EnvironmentPage.Pid) && pages.IndexOf(EnvironmentPage.Pid) >= 0, string.Join(", ", pages));
      // In depth-first order the greeting page, one level in, comes straight after its section.
      Assert.Equal("  " + TestGreetingOptionsPage.Pid, pages[product + 1]);
      // The page chosen shows its own Windows Forms control in the dialog.
      Assert.True(shown.Item3);
    }

    [Fact]
    public void OptionPagesAreOrderedUnderTheirParentsBySequenceThenNameThenId()
    {
      // Every page made by this helper has ParentId "Parent", so it hangs under the root entity
      // with that id.
      Func<string, string, OptionsPageEntity> page = (id, name) => new OptionsPageEntity(typeof(TestGreetingOptionsPage), new OptionsPageAttribute(id, name, null) { ParentId = "Parent" });
      var entities = new List<OptionsPageEntity>
      {
        page("NoSequence", "A"),
        WithSequence(page("Second", "B"), 2),
        WithSequence(page("SecondSameNameZ", "A"), 2),
        WithSequence(page("SecondSameNameY", "A"), 2),
        WithSequence(page("First", "Z"), 1),
        WithSequence(new OptionsPageEntity(typeof(TestProductOptionsPage), new OptionsPageAttribute("Parent", "Parent", null)), 5),
        WithSequence(new OptionsPageEntity(typeof(TestProductOptionsPage), new OptionsPageAttribute("Before", "Before", null)), 4),
      };
      var tree = new OptionPagesTree(entities);
      // Only the two entities without a ParentId are roots: Before (sequence 4) comes ahead of
      // Parent (sequence 5), whatever their order in the list.
      Assert.Equal(new[] { "Before", "Parent" }, tree.RootElement.Children.Select(d => d.Id));
      // First has sequence 1. The three with sequence 2 follow, the two named A ordered by id (Y
      // before Z), then Second, named B. NoSequence, given none, comes last.
      Assert.Equal(new[] { "First", "SecondSameNameY", "SecondSameNameZ", "Second", "NoSequence" }, tree.GetElementByID("Parent").Children.Select(d => d.Id));
      Assert.Same(tree.GetElementByID("Parent"), tree.GetElementByID("NoSequence").Parent);
    }

    [Fact]
    public void APageViewModelWithoutASettingsLayerHasItsOptionsAutomation()
    {
      var tree = new OptionPagesTree(new List<OptionsPageEntity> { new OptionsPageEntity(typeof(TestProductOptionsPage), new OptionsPageAttribute("Page", "Page", null)) });
      Lifetimes.Using(lifetime =>
      {
        var factory = new OptionsPageWithoutContextUidataFactory(lifetime, tree, ProductConfigurationsEx.InternalMode.PublicMode);
        Assert.NotNull(factory.RootUidata.OptionsAutomation);
        Assert.NotNull(factory.TopLevelViewModels.Single().OptionsAutomation);
      });
    }

    /// <summary>
    /// Changes the entity's attribute in place and hands back the same entity, so the call can sit
    /// inside the list initializer.
    /// </summary>
    private static OptionsPageEntity WithSequence(OptionsPageEntity entity, double sequence)
    {
      entity.Attribute.Sequence = sequence;
      return entity;
    }
  }
}
