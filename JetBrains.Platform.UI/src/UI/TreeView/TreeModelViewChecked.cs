/*
 * Adds tri-state check boxes to a tree model view. The check state is stored per model node in two
 * sets, checked and indeterminate; a node in neither set is unchecked. Each change goes through
 * SetNodeState. That method raises a cancellable NodeStateChanging event, applies the state
 * through SetNodeStateCore, pushes the same state to every child, then recomputes each ancestor as
 * the common state of its children or Indeterminate. SetNodeStateCore updates the node's state
 * image and raises NodeStateChanged only when a set actually changed. Space and left clicks on the
 * state image toggle nodes. Mouse tracking and capture fields give the painted check box its hot
 * and pressed looks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;
using JetBrains.TreeModels;

namespace JetBrains.UI.TreeView
{
  [ToolboxItem(true)]
  public class TreeModelViewChecked : TreeModelPresentableView
  {
    /// <summary>
    /// SetNodeStateCore keeps each node in at most one of the two sets. GetNodeState also tests
    /// this set first.
    /// </summary>
    private readonly JetHashSet<TreeModelNode> myCheckedModelNodes = new JetHashSet<TreeModelNode>();
    private readonly JetHashSet<TreeModelNode> myIntermediateModelNodes = new JetHashSet<TreeModelNode>();
    /// <summary>
    /// Shared by all instances; it holds no per-node state, because each draw passes its own
    /// CheckObjectInfoArgs.
    /// </summary>
    private static readonly WindowsXPCheckObjectPainter myCheckBoxPainter = new WindowsXPCheckObjectPainter();
    /// <summary>
    /// Set on a left press over a state image and cleared on left release. A toggle happens only if
    /// the release lands on this same node.
    /// </summary>
    private TreeModelViewNode myCaptureNode;
    /// <summary>
    /// The node whose check box is under the mouse, drawn hot. It is cleared on mouse leave.
    /// </summary>
    private TreeModelViewNode myTrackNode;
    private bool myTrackCheckBox;

    public TreeModelViewChecked(ITreeViewController controller) : base(controller)
    {
    }

    public TreeModelViewChecked(TreeModel model, ITreeViewController controller) : base(model, controller)
    {
    }

    public override TreeModelViewState CreateViewState()
    {
      return new TreeModelViewStateChecked(this);
    }

    protected override void Initialize()
    {
      base.Initialize();

      // The state images come from this type's resource set; StateImageIndex 0, 1 and 2 select
      // unchecked, checked and indeterminate.
      var imageResources = new ResourceManager(typeof(TreeModelViewChecked).FullName, typeof(TreeModelViewChecked).Assembly);
      StateImageList = new ImageList
                         {ColorDepth = ColorDepth.Depth8Bit, ImageSize = new Size(16, 16), ImageStream = (ImageListStreamer)imageResources.GetObject("myCheckImageList.ImageStream"), TransparentColor = Color.Magenta};
    }

    protected override void InitializeCells(TreeModelViewNode viewNode, TreeModelNode modelNode)
    {
      base.InitializeCells(viewNode, modelNode);
      // View nodes created later, for example on expansion, pick up the image for the state
      // already stored for their model node.
      SynchronizeNode(modelNode);
    }

    public virtual CheckState GetNodeState(TreeModelViewNode viewNode)
    {
      return GetNodeState(viewNode.ToModel());
    }

    /// <summary>
    /// Checked takes priority; otherwise membership in the indeterminate set decides between
    /// Indeterminate and Unchecked.
    /// </summary>
    public virtual CheckState GetNodeState(TreeModelNode modelNode)
    {
      if (myCheckedModelNodes.Contains(modelNode))
        return CheckState.Checked;
      return myIntermediateModelNodes.Contains(modelNode) ? CheckState.Indeterminate : CheckState.Unchecked;
    }

    /// <summary>
    /// Model-based path: propagation walks all model children and the model container chain,
    /// whether or not the nodes are shown.
    /// </summary>
    public void SetNodeState(TreeModelNode modelNode, CheckState state)
    {
      var e = new NodeStateChangingEventArgs(modelNode, state);
      OnNodeStateChanging(e);
      // A cancelled change leaves the node, its children and its ancestors untouched.
      if (e.Cancel) return;
      SetNodeStateCore(modelNode, state);
      // Children are set before parents. Each child goes through the full SetNodeState, so each
      // raises its own changing event and can be cancelled on its own.
      SetChildrenState(modelNode, state);
      SetParentState(modelNode, state);
    }

    /// <summary>
    /// View-based path: propagation only follows visible view children and visible siblings, so
    /// hidden nodes keep their state and do not affect the parent.
    /// </summary>
    public void SetNodeState(TreeModelViewNode viewNode, CheckState state)
    {
      var modelNode = viewNode.ToModel();
      var e = new NodeStateChangingEventArgs(modelNode, state);
      OnNodeStateChanging(e);
      if (e.Cancel) return;
      SetNodeStateCore(modelNode, state);
      SetChildrenState(viewNode, state);
      SetParentState(viewNode, state);
    }


    #region Events

    /// <summary>Node state changed handler.</summary>
    public event EventHandler<NodeStateChangedEventArgs> NodeStateChanged;

    /// <summary>Node state changing handler.</summary>
    public event EventHandler<NodeStateChangingEventArgs> NodeStateChanging;

    /// <summary>Node state changing handler.</summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnNodeStateChanging(NodeStateChangingEventArgs e)
    {
      var handler = NodeStateChanging;
      if (handler != null) handler(this, e);
    }

    /// <summary>Node state changed handler.</summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnNodeStateChanged(NodeStateChangedEventArgs e)
    {
      var handler = NodeStateChanged;
      if (handler != null) handler(this, e);
    }

    #endregion

    /// <summary>
    /// Updates the two sets with no events for children or parents. For example, Checked on an
    /// indeterminate node removes it from the indeterminate set and adds it to the checked set. Any
    /// other enum value throws.
    /// </summary>
    protected virtual void SetNodeStateCore(TreeModelNode modelNode, CheckState state)
    {
      bool changed = false;
      switch (state)
      {
        case CheckState.Unchecked:
          if (myIntermediateModelNodes.Contains(modelNode))
          {
            myIntermediateModelNodes.Remove(modelNode);
            changed = true;
          }
          if (myCheckedModelNodes.Contains(modelNode))
          {
            myCheckedModelNodes.Remove(modelNode);
            changed = true;
          }
          break;

        case CheckState.Checked:
          if (myIntermediateModelNodes.Contains(modelNode))
          {
            myIntermediateModelNodes.Remove(modelNode);
            changed = true;
          }
          if (!myCheckedModelNodes.Contains(modelNode))
          {
            myCheckedModelNodes.Add(modelNode);
            changed = true;
          }
          break;

        case CheckState.Indeterminate:
          if (!myIntermediateModelNodes.Contains(modelNode))
          {
            myIntermediateModelNodes.Add(modelNode);
            changed = true;
          }
          if (myCheckedModelNodes.Contains(modelNode))
          {
            myCheckedModelNodes.Remove(modelNode);
            changed = true;
          }
          break;

        default:
          throw new ArgumentOutOfRangeException("state");
      }
      // Nothing changed, so there is no image refresh and no NodeStateChanged; this also ends
      // repeated ancestor updates quietly.
      if (!changed) return;

      SynchronizeNode(modelNode);
      OnNodeStateChanged(new NodeStateChangedEventArgs(modelNode, state));
    }

    private void SetChildrenState(TreeModelNode modelNode, CheckState state)
    {
      if (!modelNode.HasChildren) return;

      // Uses the public SetNodeState, so the whole subtree is set recursively, down to the leaves.
      foreach (var childNode in modelNode.ChildrenUnsorted)
        SetNodeState(childNode, state);
    }

    private void SetChildrenState(TreeModelViewNode viewNode, CheckState state)
    {
      if (!viewNode.HasChildren) return;
      EnsureDescendants(viewNode);
      // Hidden children are skipped, and their stored state is left as is.
      foreach (TreeModelViewNode child in viewNode.Nodes)
        if (child.Visible)
          SetNodeState(child, state);
    }

    /// <summary>
    /// Example: a parent has children A, B and C, A and B are checked, and C becomes checked, so
    /// the parent becomes Checked. If B were unchecked, the first differing sibling would make the
    /// parent Indeterminate.
    /// </summary>
    private void SetParentState(TreeModelNode modelNode, CheckState state)
    {
      var parent = Model.GetNodeContainer(modelNode);
      if (parent == null) return;
      var parentDesiredState = state;
      foreach (var sibling in parent.ChildrenUnsorted)
      {
        if (sibling != modelNode)
        {
          var siblingState = GetNodeState(sibling);
          if (siblingState != parentDesiredState)
          {
            parentDesiredState = CheckState.Indeterminate;
            break;
          }
        }
      }
      // Only the core is called for the parent, so its other children are not overwritten.
      // Recursion then carries the result up until a node has no container.
      SetNodeStateCore(parent, parentDesiredState);
      SetParentState(parent, parentDesiredState);
    }

    /// <summary>
    /// Same rule as the model version, but invisible siblings are ignored when comparing.
    /// </summary>
    private void SetParentState(TreeModelViewNode viewNode, CheckState state)
    {
      var parent = (TreeModelViewNode)viewNode.ParentNode;
      if (parent == null) return;
      var parentDesiredState = state;
      foreach (TreeModelViewNode sibling in parent.Nodes)
      {
        if (sibling != viewNode && sibling.Visible)
        {
          var siblingState = GetNodeState(sibling);
          if (siblingState != parentDesiredState)
          {
            parentDesiredState = CheckState.Indeterminate;
            break;
          }
        }
      }
      SetNodeStateCore(parent.ToModel(), parentDesiredState);
      SetParentState(parent, parentDesiredState);
    }

    private void SynchronizeNode(TreeModelNode modelNode)
    {
      // A model node with no view node has nothing to draw; its state stays in the sets.
      var node = ModelToView(modelNode);
      if (node == null) return;
      var state = GetNodeState(modelNode);
      if (state == CheckState.Unchecked)
      {
        node.StateImageIndex = 0;
        return;
      }
      node.StateImageIndex = state == CheckState.Checked ? 1 : 2;
    }

    /// <summary>
    /// Indeterminate and Checked both toggle to Unchecked; only Unchecked toggles to Checked.
    /// </summary>
    public void ToggleNodeState(TreeModelNode modelNode)
    {
      var state = GetNodeState(modelNode);
      if (state == CheckState.Unchecked)
        SetNodeState(modelNode, CheckState.Checked);
      else
        SetNodeState(modelNode, CheckState.Unchecked);
    }

    public void ToggleNodeState(TreeModelViewNode viewNode)
    {
      var state = GetNodeState(viewNode);
      if (state == CheckState.Unchecked)
        SetNodeState(viewNode, CheckState.Checked);
      else
        SetNodeState(viewNode, CheckState.Unchecked);
    }


    #region Events

    /// <summary> KeyDown event processing. Processes the Space Bar key. </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      // Indeterminate nodes are ignored when combining the selection's state. Example: two
      // unchecked nodes and one indeterminate give Unchecked, so all three become Checked. A mix
      // of checked and unchecked, all checked, or an empty or all-indeterminate selection (null)
      // makes every node Unchecked.
      if (e.KeyData == Keys.Space)
      {
        var selection = Selection;
        CheckState? totalState = null;
        foreach (TreeModelViewNode node in selection)
        {
          var nodeState = GetNodeState(node);
          if (nodeState != CheckState.Indeterminate)
          {
            if (totalState != null)
            {
              if (totalState != nodeState)
                totalState = CheckState.Indeterminate;
            }
            else
              totalState = nodeState;
          }
        }
        ExecuteWithGuard("TreeModelViewChecked.OnKeyDown", () =>
                                                             {
                                                               // Every selected node gets the same target state,
                                                               // rather than being toggled one by one.
                                                               foreach (TreeModelViewNode node in selection)
                                                                 SetNodeState(node, totalState == CheckState.Unchecked
                                                                                      ? CheckState.Checked
                                                                                      : CheckState.Unchecked);
                                                             });
        e.Handled = true;
      }
      else
        base.OnKeyDown(e);
    }

    /// <summary> MouseUp event processing. Toggles check box.</summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
      // Releases the capture taken in OnMouseDown, whatever button was released.
      if (myCaptureNode != null && Capture)
        Capture = false;
      if (e.Button == MouseButtons.Left && ModifierKeys == Keys.None)
      {
        var info = CalcHitInfo(e.Location);
        // The release must hit the state image of the node pressed in OnMouseDown; dragging off
        // and releasing elsewhere cancels the toggle.
        if (info.HitInfoType == HitInfoType.StateImage && info.Node != null && info.Node == myCaptureNode)
          ExecuteWithGuard("TreeModelViewChecked.OnMouseUp", () => ToggleNodeState((TreeModelViewNode)info.Node));
        myCaptureNode = null;
      }
      base.OnMouseUp(e);
    }

    /// <summary> MouseLeave event processing. Removes tracking.</summary>
    protected override void OnMouseLeave(EventArgs e)
    {
      base.OnMouseLeave(e);
      var node = myTrackNode;
      myTrackNode = null;
      myTrackCheckBox = false;
      // Repaints the last tracked node so it loses its hot look.
      if (node != null)
        InvalidateNode(node);
    }

    /// <summary> MouseMove event processing. Tracks mouse.</summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      var info = CalcHitInfo(e.Location);
      var oldTrackNode = myTrackNode;
      // Hovering a state image makes its node hot and repaints it.
      if (info.HitInfoType == HitInfoType.StateImage && info.Node != null)
      {
        myTrackNode = (TreeModelViewNode)info.Node;
        myTrackCheckBox = true;
        InvalidateNode(myTrackNode);
      }
      else
      {
        myTrackNode = null;
        myTrackCheckBox = true;
      }
      // The previously tracked node is repainted as well, so a hot look does not linger when the
      // mouse moves to another node or away.
      if (oldTrackNode != null)
        InvalidateNode(oldTrackNode);
    }

    /// <summary> MouseDown event processing. Captures mouse if necessary. </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left && ModifierKeys == Keys.None)
      {
        var info = CalcHitInfo(e.Location);
        // Only a plain left press on a state image starts a capture; the base handling still runs
        // afterwards.
        if (info.Node != null && info.HitInfoType == HitInfoType.StateImage)
        {
          myCaptureNode = (TreeModelViewNode)info.Node;
          Capture = true;
        }
      }
      base.OnMouseDown(e);
    }

    /// <summary> CustomDrawNodeImages event processing. Draws a check box.</summary>
    protected override void RaiseCustomDrawNodeImages(CustomDrawNodeImagesEventArgs e)
    {
      // Replaces the state image with a painted check box and marks the event handled.
      var viewNode = (TreeModelViewNode)e.Node;
      var objectInfo = GetObjectInfo(viewNode, e.StateRect);
      ObjectPainter.DrawObject(e.Cache, myCheckBoxPainter, objectInfo);
      e.Handled = true;
    }

    /// <summary>
    /// The check box state comes from the stored node state, and the visual state combines flags:
    /// Hot when tracked, Pressed added when captured, Disabled added when the owning view is
    /// disabled.
    /// </summary>
    private CheckObjectInfoArgs GetObjectInfo(TreeModelViewNode viewNode, Rectangle glyphRectangle)
    {
      CheckObjectInfoArgs objectInfo = new CheckObjectInfoArgs(new DevExpress.Utils.AppearanceObject())
                                         {
                                           Cache = ViewInfo.GInfo.Cache,
                                           CheckStyle = CheckStyles.Standard,
                                           CheckState = GetNodeState(viewNode),
                                           GlyphRect = glyphRectangle,
                                           State = viewNode == myTrackNode && myTrackCheckBox ? DevExpress.Utils.Drawing.ObjectState.Hot : DevExpress.Utils.Drawing.ObjectState.Normal
                                         };
      if (viewNode == myCaptureNode)
        objectInfo.State |= DevExpress.Utils.Drawing.ObjectState.Pressed;
      if (!viewNode.TreeModelView.Enabled)
        objectInfo.State |= DevExpress.Utils.Drawing.ObjectState.Disabled;
      return objectInfo;
    }

    #endregion // Events
  }

  // EventArgs passed by NodeStateChanging event
  public class NodeStateChangingEventArgs : CancelEventArgs
  {
    private readonly TreeModelNode myNode;
    private readonly CheckState myState;

    /// <summary>
    /// Uses the base constructor, so Cancel starts false; a NodeStateChanging handler sets it to
    /// veto the change.
    /// </summary>
    public NodeStateChangingEventArgs(TreeModelNode node, CheckState state)
    {
      myNode = node;
      myState = state;
    }

    /// <summary>
    /// Lets the caller choose the initial Cancel value.
    /// </summary>
    public NodeStateChangingEventArgs(TreeModelNode node, CheckState state, bool cancel) : base(cancel)
    {
      myNode = node;
      myState = state;
    }

    public TreeModelNode Node
    {
      get { return myNode; }
    }

    public CheckState State
    {
      get { return myState; }
    }
  }

  // EventArgs passed by NodeStateChanged event
  public class NodeStateChangedEventArgs : EventArgs
  {
    private readonly TreeModelNode myNode;
    private readonly CheckState myState;

    /// <summary>
    /// Raised only after the sets really changed, with the state that was applied to this node.
    /// </summary>
    public NodeStateChangedEventArgs(TreeModelNode node, CheckState state)
    {
      myNode = node;
      myState = state;
    }

    public TreeModelNode Node
    {
      get { return myNode; }
    }

    public CheckState State
    {
      get { return myState; }
    }
  }
}
