using System;

namespace JetBrains.TreeModels {
  /// <summary> Defines a separator in the <see cref="TreeSectionModel"/>.</summary>
  public class TreeSeparator {
    private string myTitle;
    /// <summary> Initializes a new instance of <see cref="TreeSeparator"/>.</summary>
    public TreeSeparator(string title) {
      myTitle = title;
    }

    /// <summary> Gets or sets title for this separator.</summary>
    public string Title {
      get {
        return myTitle;
      }
      set {
        myTitle = value;
      }
    }

    /// <summary> Override. Returns a string representation this separator.</summary>
    public override string ToString() {
      return String.Format("Separator: {0}", myTitle);
    }
  }
}
