/*
 * Checks a tree model browser panel over a real solution. The test opens Data/Two.sln under the
 * shell's write lock, copies its projects, folders and files into a TreeSimpleModel with Fill, and
 * shows that model through ProjectModelDescriptor. Collect then reads the expanded view back as
 * indented names and compares them with the solution's layout. A bitmap of the drawn view is
 * scanned for dark pixels to show that names were painted. The solution is closed under the write
 * lock again, and the lifetime ends in a finally block even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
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
  public class ProjectTreeViewTests
  {
    /// <summary>
    /// Looks up test data beside the assembly's CodeBase, where it was built, rather than the
    /// shadow copy that the runner loads.
    /// </summary>
    private static FileSystemPath DataPath(string name)
    {
      string directory = Path.GetDirectoryName(new Uri(typeof(ProjectTreeViewTests).Assembly.CodeBase).LocalPath);
      return new FileSystemPath(Path.Combine(directory, "Data", name));
    }

    /// <summary>A browser of a solution's project model, each node shown by its element's name.</summary>
    private class ProjectModelDescriptor : TreeModelBrowserDescriptor
    {
      private readonly StructuredPresenter<TreeModelNode, IPresentableItem> myPresenter = new StructuredPresenter<TreeModelNode, IPresentableItem>();

      public ProjectModelDescriptor(ISolution solution, TreeModel model) : base(solution)
      {
        Model = model;
        // A node whose value is a project model element shows only its name. Its images are
        // cleared so that nothing but text is drawn beside the expand buttons, which the pixel
        // scan in the test relies on.
        myPresenter.Present<IProjectModelElement>((element, item, node, state) =>
        {
          item.Images.Clear();
          item.RichText = element.Name;
        });
      }

      public override StructuredPresenter<TreeModelNode, IPresentableItem> Presenter
      {
        get { return myPresenter; }
      }

      public override bool Navigate(TreeModelNode node, PopupWindowContextSource windowContext, bool transferFocus, TabOptions tabOptions)
      {
        return false;
      }
    }

    /// <summary>
    /// Copies a folder's items into the model depth-first, sorting each level by name. A project is
    /// passed in as a folder, so its files and subfolders become its children; for example, Lib
    /// gives Greeter.cs, Lib.csproj, Readme.txt, and then Util with its own two files.
    /// </summary>
    private static void Fill(TreeSimpleModel model, IProjectFolder folder)
    {
      foreach (var item in folder.GetSubItems().OrderBy(i => i.Name))
      {
        model.Insert(folder, item);
        if (item is IProjectFolder)
          Fill(model, (IProjectFolder) item);
      }
    }

    /// <summary>
    /// Walks a run of sibling view nodes through NextNode until null, writing each element's name
    /// and then recursing into its first child with two more spaces of indent. The view is expanded
    /// beforehand so that children are reached.
    /// </summary>
    private static void Collect(TreeModelViewNode node, string indent, List<string> lines)
    {
      for (; node != null; node = (TreeModelViewNode) node.NextNode)
      {
        lines.Add(indent + ((IProjectModelElement) node.ToModel().DataValue).Name);
        Collect((TreeModelViewNode) node.FirstNode, indent + "  ", lines);
      }
    }

    /// <summary>
    /// A tree model browser panel over the opened solution's projects, folders and files: its tree view's nodes are
    /// those elements, and it paints their names (right of the expand buttons, where only text is drawn).
    /// </summary>
    [Fact]
    public void PanelShowsSolutionProjectsAndFiles()
    {
      TestProduct.InProduct(container =>
      {
        var lifetime = Lifetimes.Define(EternalLifetime.Instance, "ProjectTreeViewTests");
        try
        {
          var manager = FactoryComponentContainer.CreateInstance<SolutionManagerImpl>(lifetime.Lifetime, container);
          SolutionElement solution;
          var model = new TreeSimpleModel();
          using (container.GetComponent<IShellLocks>().UsingWriteLock())
          {
            solution = manager.OpenExistingSolution(DataPath("Two.sln"));
            // The solution's own project and the miscellaneous files project are left out, so only
            // App and Lib become roots (null parent), sorted by name.
            foreach (var project in solution.GetTopLevelProjects().Where(p => p != solution.SolutionProject && p != solution.MiscFilesProject).OrderBy(p => p.Name))
            {
              model.Insert(null, project);
              Fill(model, project);
            }
          }
          using (var panel = new TreeModelBrowserPanel(new ProjectModelDescriptor(solution, model), container.GetComponent<IColorThemeManager>(), container.GetComponent<IThemedIconManager>()))
          {
            panel.Size = new Size(300, 240);
            // Creating the control gives the panel and its tree view their handles before the view
            // is expanded and drawn.
            panel.CreateControl();
            panel.TreeModelView.ExpandAll();
            var lines = new List<string>();
            Collect(panel.TreeModelView.FirstNode, "", lines);
            Assert.Equal(new[] {"App", "  App.csproj", "  Program.cs", "Lib", "  Greeter.cs", "  Lib.csproj", "  Readme.txt", "  Util", "    Text.cs", "    Words.txt"}, lines);

            using (var bitmap = new Bitmap(300, 240))
            {
              panel.TreeModelView.DrawToBitmap(bitmap, new Rectangle(0, 0, 300, 240));
              // Counts pixels darker than 100 in every channel from x = 60 rightwards. Since
              // images were cleared, any such pixel there comes from node text.
              int text = 0;
              for (int x = 60; x < 300; x++)
                for (int y = 0; y < 240; y++)
                {
                  var c = bitmap.GetPixel(x, y);
                  if (c.R < 100 && c.G < 100 && c.B < 100)
                    text++;
                }
              Assert.True(text > 0, "no node text painted");
            }
          }
          // Closed under the write lock, just as it was opened.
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
