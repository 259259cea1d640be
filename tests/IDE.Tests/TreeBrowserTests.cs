/*
 * Checks that a tree model browser panel's tree can be exported as text through the data context.
 * The test builds a small TreeSimpleModel of strings, shows it in a panel through FilesDescriptor,
 * and makes a data context from the panel's own data rules. It then asks the export tree manager
 * for a text exporter and reads back what it writes. Data/Two.sln is opened only because the
 * descriptor's base takes a solution; the tree does not come from it. The solution is opened and
 * closed under the shell's write lock, and the lifetime ends in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.IDE;
using JetBrains.IDE.TreeBrowser;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.TreeModels;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.TreeView;
using JetBrains.Util;
using Xunit;

namespace IDE.Tests
{
  public class TreeBrowserTests
  {
    private static FileSystemPath DataPath(string name)
    {
      string directory = Path.GetDirectoryName(new Uri(typeof(TreeBrowserTests).Assembly.CodeBase).LocalPath);
      return new FileSystemPath(Path.Combine(directory, "Data", name));
    }

    /// <summary>A browser of a simple tree, its nodes shown as their values; navigation opens nothing.</summary>
    private class FilesDescriptor : TreeModelBrowserDescriptor
    {
      public FilesDescriptor(ISolution solution, TreeModel model) : base(solution)
      {
        Model = model;
        Title.Value = "Files";
      }

      public override StructuredPresenter<TreeModelNode, IPresentableItem> Presenter
      {
        // The default presenter shows each node's value, here the inserted strings.
        get { return StructuredPresenter<TreeModelNode, IPresentableItem>.Default; }
      }

      public override bool Navigate(TreeModelNode node, PopupWindowContextSource windowContext, bool transferFocus, TabOptions tabOptions)
      {
        return false;
      }
    }

    /// <summary>
    /// A tree model browser panel over a solution's tree gives its view and descriptor to the data context, and the
    /// export manager then writes that tree as text: one line per node, indented two spaces a level.
    /// </summary>
    [Fact]
    public void PanelTreeExportsAsIndentedText()
    {
      TestProduct.InProduct(container =>
      {
        var lifetime = Lifetimes.Define(EternalLifetime.Instance, "TreeBrowserTests");
        try
        {
          var manager = FactoryComponentContainer.CreateInstance<SolutionManagerImpl>(lifetime.Lifetime, container);
          SolutionElement solution;
          using (container.GetComponent<IShellLocks>().UsingWriteLock())
            solution = manager.OpenExistingSolution(DataPath("Two.sln"));

          var model = new TreeSimpleModel();
          // Parents are named by their value: "Program.cs" and "Greeter.cs" go under the "App" and
          // "Lib" roots, which were inserted with a null parent.
          model.Insert(null, "App");
          model.Insert("App", "Program.cs");
          model.Insert(null, "Lib");
          model.Insert("Lib", "Greeter.cs");
          var descriptor = new FilesDescriptor(solution, model);
          using (var panel = new TreeModelBrowserPanel(descriptor, container.GetComponent<IColorThemeManager>(), container.GetComponent<IThemedIconManager>()))
          {
            panel.CreateControl();
            // The panel, acting as a data rule provider, puts its view and descriptor into this
            // context, and the exporter is looked up from what the context holds.
            var context = container.GetComponent<DataContexts>().CreateWithDataRules(lifetime.Lifetime, ((IDataRuleProvider) panel).GetDataRules());

            var exporter = container.GetComponent<IExportTreeManager>().GetExporter(context, ExportTreeViewFormat.Text, false);
            Assert.NotNull(exporter);
            using (var output = new MemoryStream())
            {
              exporter(NullProgressIndicator.Instance, output);
              // The stream is read back as UTF-8 and split on the platform's newline. Empty
              // entries are dropped, so a trailing newline adds no line.
              var lines = Encoding.UTF8.GetString(output.ToArray()).Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
              Assert.Equal(new[] {"App", "  Program.cs", "Lib", "  Greeter.cs"}, lines);
            }
          }
          using (container.GetComponent<IShellLocks>().UsingWriteLock())
            manager.CloseSolution(solution);
        }
        finally
        {
          lifetime.Terminate();
        }
      });
    }
  }
}
