using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.TextControl.Coords;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// General selection with one or more disjoint ranges.
  /// </summary>
  public interface ITextControlSelection
  {
    /// <summary>
    /// A selection that may consist of one or more disjoint ranges.
    /// </summary>
    [NotNull]
    IProperty<IEquatableList<TextControlPosRange>> Ranges { get; }

    /// <summary>
    /// The control that owns this selection.
    /// </summary>
    [NotNull]
    ITextControl TextControl { get; }

    /// <summary>
    /// Clears the selection; when bCollapseToAnchor is true the caret goes to the anchor end.
    /// </summary>
    void RemoveSelection(bool bCollapseToAnchor);

    /// <summary>
    /// Sets a selection over all the ranges specified. May be one or more ranges.
    /// </summary>
    /// <param name="ranges">Ranges to select.</param>
    void SetRanges([NotNull] TextControlPosRange[] ranges);

    /// <summary>
    /// Fires when a selection changes.
    /// </summary>
    [Obsolete("Sink Ranges.Changed directly.")]
    event EventHandler SelectionChanged;
  }
}
