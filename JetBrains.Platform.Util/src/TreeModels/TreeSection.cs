using System;

namespace JetBrains.TreeModels {
  /// <summary> Defines a section in <see cref="TreeSectionModel"/>.</summary>
  public class TreeSection {
    private readonly TreeModel myModel;
    private string myTitle;
    /// <summary> Initializes a new instance of <see cref="TreeSection"/>.</summary>
    public TreeSection(TreeModel model, string title) {
      // The sub-model is fixed for the section's lifetime; only the title can change.
      myModel = model;
      myTitle = title;
    }

    /// <summary> Gets or sets title for this section.</summary>
    public string Title {
      get {
        return myTitle;
      }
      set {
        myTitle = value;
      }
    }

    /// <summary> Gets model for this section.</summary>
    public TreeModel Model {
      get {
        return myModel;
      }
    }

    /// <summary> Override. Returns a string representation this section.</summary>
    public override string ToString() {
      return String.Format("Section: {0}", myTitle);
    }
  }
}
