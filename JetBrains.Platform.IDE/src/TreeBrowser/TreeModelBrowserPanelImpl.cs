using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.TreeModels;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  /// <summary>
  /// The common part of the tree model browser panels (Windows Forms tree and WPF tree): holds the
  /// descriptor, builds the tree control once the panel is created, and keeps the tree in step with
  /// the descriptor's update requests. The derived panel builds the tree and says what is selected.
  /// This base shows no preview pane.
  /// </summary>
  public abstract class TreeModelBrowserPanelImpl : UserControl
  {
    [NotNull] private readonly TreeModelBrowserDescriptorBase myDescriptor;
    private Control myTree;
    private bool myPreviewVisible;
    private Orientation myPreviewOrientation = Orientation.Vertical;

    protected TreeModelBrowserPanelImpl([NotNull] TreeModelBrowserDescriptorBase descriptor)
    {
      myDescriptor = descriptor;
      Dock = DockStyle.Fill;
      myDescriptor.UpdateRequested += OnUpdateRequested;
    }

    [NotNull]
    public TreeModelBrowserDescriptorBase Descriptor
    {
      get { return myDescriptor; }
    }

    /// <summary> The model shown, the descriptor's. </summary>
    public TreeModel TreeModel
    {
      get { return myDescriptor.Model; }
    }

    /// <summary> Raised with the newly focused model node (null when none) when the tree's focus moves. </summary>
    public event Action<TreeModelNode> SelectedNodeChanged;

    protected abstract void UpdateAllNodesPresentation();
    protected abstract void ReplaceModel(TreeModel treeModel);
    [NotNull] protected abstract Control CreateTree();
    [CanBeNull] protected abstract TreeModelNode SelectedModel();

    [NotNull]
    protected StructuredPresenter<TreeModelNode, IPresentableItem> GetPresenter()
    {
      return myDescriptor.Presenter;
    }

    protected virtual void OnFocusedNodeChanged(EventArgs args)
    {
      var handler = SelectedNodeChanged;
      if (handler != null)
        handler(SelectedModel());
    }

    protected override void OnCreateControl()
    {
      base.OnCreateControl();
      // The tree is built once, when the panel is first shown: derived panels finish their own
      // construction before CreateTree runs.
      if (myTree != null)
        return;
      myTree = CreateTree();
      Controls.Add(myTree);
    }

    private void OnUpdateRequested(object sender, UpdateEventArgs e)
    {
      if (e.Kind == UpdateKind.None)
        return;
      if (!e.Immediate && IsHandleCreated)
        BeginInvoke((MethodInvoker) (() => Update(e.Kind)));
      else
        Update(e.Kind);
    }

    private void Update(UpdateKind kind)
    {
      // Before the tree exists there is nothing to refresh: it is built from the current model.
      if (myTree == null || IsDisposed)
        return;
      if (kind == UpdateKind.Structure)
        ReplaceModel(TreeModel);
      else
        UpdateAllNodesPresentation();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        myDescriptor.UpdateRequested -= OnUpdateRequested;
      base.Dispose(disposing);
    }

    #region Preview

    public virtual bool PreviewSupported
    {
      get { return false; }
    }

    public bool PreviewVisible
    {
      get { return PreviewSupported && myPreviewVisible; }
      set { myPreviewVisible = value; }
    }

    public Orientation PreviewOrientation
    {
      get { return myPreviewOrientation; }
      set { myPreviewOrientation = value; }
    }

    public virtual string PreviewActionName
    {
      get { return "Preview"; }
    }

    #endregion
  }
}
