using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.TreeModels;

namespace JetBrains.UI.TreeView
{
  /// <summary>
  /// Tree model view with one column: each view node holds a presentable item there, which the
  /// presenter fills from the model node whenever the node's presentation is updated.
  /// </summary>
  public class TreeModelPresentableView : TreeModelView
  {
    [NotNull] private readonly TreeModelViewColumn myModelColumn;
    [NotNull] private StructuredPresenter<TreeModelNode, IPresentableItem> myPresenter = StructuredPresenter<TreeModelNode, IPresentableItem>.Default;

    public TreeModelPresentableView([NotNull] ITreeViewController controller)
      : base(controller)
    {
      myModelColumn = AddColumn();
    }

    public TreeModelPresentableView([NotNull] TreeModel model, [NotNull] ITreeViewController controller)
      : base(model, controller)
    {
      myModelColumn = AddColumn();
    }

    /// <summary>
    /// The column whose cells hold the nodes' presentable items.
    /// </summary>
    [NotNull]
    public TreeModelViewColumn ModelColumn
    {
      get { return myModelColumn; }
    }

    /// <summary>
    /// Nodes already shown are presented again by a newly set presenter.
    /// </summary>
    [NotNull]
    public StructuredPresenter<TreeModelNode, IPresentableItem> Presenter
    {
      get { return myPresenter; }
      set
      {
        if (ReferenceEquals(myPresenter, value))
          return;
        myPresenter = value;
        if (Nodes.Count > 0)
          UpdateAllNodesPresentation();
      }
    }

    protected override void InitializeCells(TreeModelViewNode viewNode, TreeModelNode modelNode)
    {
      viewNode.SetValue(myModelColumn, new PresentableItem());
    }

    protected override void UpdateNodeCells(TreeModelViewNode viewNode, TreeModelNode modelNode, PresentationState state)
    {
      var item = (IPresentableItem) viewNode.GetCellValue(myModelColumn);
      item.Clear();
      myPresenter.UpdateItem(modelNode, item, state);
    }
  }
}
