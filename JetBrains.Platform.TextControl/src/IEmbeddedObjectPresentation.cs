using System;
using System.Windows.Forms;
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Provides a presentation, width, anchoring and state of an embedded object associated with a particular <see cref="ITextControl"/>.
  /// </summary>
  public interface IEmbeddedObjectPresentation : IDisposable
  {
    /// <summary>
    /// Hosted WinForms control that shows the embedded object inside the editor.
    /// </summary>
    Control Control { get; }
    /// <summary>
    /// Horizontal space the object takes in its row.
    /// </summary>
    Width Width { get; }
    /// <summary>
    /// Where the object attaches within the text.
    /// </summary>
    EmbeddedObjectAnchor Anchoring { get; }

    /// <summary>
    /// INTERNAL. DO NOT USE.
    /// </summary>
    object State { get; }
  }
}
