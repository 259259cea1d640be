/*
 * Base for tree browser descriptors that adds a view factory; subclasses can override CreateView
 * to supply their own view.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.TreeModels;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  public abstract class TreeModelBrowserDescriptor : TreeModelBrowserDescriptorBase
  {
    protected TreeModelBrowserDescriptor([NotNull] ISolution solution) : base(solution)
    {
    }

    [NotNull]
    public virtual TreeModelPresentableView CreateView([NotNull] TreeModelBrowserPanel panel, [NotNull] TreeModel model)
    {
      // The view is built over the panel's own tree model and paired with this descriptor.
      return new TreeModelPresentableView(panel.TreeModel, this);
    }
  }
}
