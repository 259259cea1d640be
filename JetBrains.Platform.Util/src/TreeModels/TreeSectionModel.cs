/*
 * Presents several tree models as one tree: each section becomes a root node whose children are
 * the roots of that section's own model, so sub-trees are shown without being copied. Creating a
 * section node subscribes to its model's Updating and Updated events, and Clear unsubscribes them.
 * A rebuild through PerformUpdate therefore keeps one subscription per section. Update brackets
 * and node lookups are forwarded to every section model.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TreeModels {
  /// <summary>
  /// Tree model that supports building model from a few sections.
  /// </summary>
  public class TreeSectionModel : TreeModel {
    private IList<TreeSection> mySections;

    /// <summary> Sections of this tree model.</summary>
    public IList<TreeSection> Sections {
      [NotNull]
      get {
        return mySections;
      }
      set {
        mySections = value;
        NeedUpdate();
      }
    }

    protected internal override TreeModelNode CreateNode(TreeModelNode parent, object value) {
      if (parent == null) {
        // Only roots are created here, and each root value must be a TreeSection, or the cast
        // throws.
        TreeSection section = (TreeSection)value;
        section.Model.Updating += SubModelUpdating;
        section.Model.Updated += SubModelUpdated;
        return new TreeSectionNode(this, section);
      } 
      Logger.Fail("Should ask only for roots in section model");
      return null;
    }

    public override TreeModelNode GetNodeContainer(TreeModelNode node) {
      // A root node of a section's model is contained in the section node wrapping that model; the
      // first such node is returned.
      if (node.Parent == null) {
        foreach (TreeSection section in mySections) {
          if (node.Model == section.Model) {
            foreach (TreeModelNode sectionNode in GetNodes(section)) {
              return sectionNode;
            }
          }
        }
      }
      return base.GetNodeContainer(node);
    }

    public override IList<TreeModelNode> GetNodes(object dataValue) {
      List<TreeModelNode> childs = new List<TreeModelNode>();
      // Results combine this model's own nodes with the matching nodes from every section model.
      childs.AddRange(base.GetNodes(dataValue));
      foreach (TreeSection section in mySections) {
        childs.AddRange(section.Model.GetNodes(dataValue));
      }
      return childs;
    }

    #region Overrides of TreeModel

    protected override void Clear() {
      foreach (TreeSectionNode node in RootsUnsorted) {
        node.WrappedModel.Updating -= SubModelUpdating;
        node.WrappedModel.Updated -= SubModelUpdated;
      }
      base.Clear();
    }

    public override void BeginUpdate() {
      base.BeginUpdate();
      if (mySections != null) {
        foreach (TreeSection section in mySections) {
          section.Model.BeginUpdate();
        }
      }
    }

    /// <summary>
    /// Section models are ended before this model, the reverse of BeginUpdate, so nested brackets
    /// close in order.
    /// </summary>
    public override void EndUpdate() {
      if (mySections != null) {
        foreach (TreeSection section in mySections) {
          section.Model.EndUpdate();
        }
      }
      base.EndUpdate();
    }

    #endregion

    private void SubModelUpdating(object sender, EventArgs e) {
      if (!InUpdate){
        OnUpdating();
      }
    }

    /// <summary>
    /// A sub-model change outside this model's own update is passed on as an Updated notification;
    /// during an update it only requests a rebuild.
    /// </summary>
    private void SubModelUpdated(object sender, EventArgs e) {
      if (!InUpdate) {
        OnUpdated();
      } else {
        NeedUpdate();
      }
    }

    #region Overrides of TreeModel

    protected override void PerformUpdate() {
      Clear();
      
      foreach (TreeSection section in mySections) {
        Insert(null, section);
      }
    }

    #endregion

    #region Nested types

    protected class TreeSectionNode : TreeModelNode {
      private readonly TreeSection mySection;

      public TreeSectionNode(TreeSectionModel model, TreeSection section) : base(model, null, section) {
        mySection = section;
      }

      public override IList<TreeModelNode> Children {
        get { return mySection.Model.Roots; }
      }

      public override IList<TreeModelNode> ChildrenUnsorted {
        get { return mySection.Model.RootsUnsorted; }
      }

      public TreeModel WrappedModel {
        get { return mySection.Model; }
      }
    }

    #endregion
  }
}
