/*
 * Extension methods that move a caret given a position in any of several coordinate forms. Each
 * overload converts its position to text-control coordinates through caret.TextControl.Coords,
 * then calls the caret's own MoveTo with the same visual placement. Offset reads the caret's
 * current position back as a document offset. A null caret throws ArgumentNullException before
 * anything else runs.
 */
using System;
using JetBrains.Annotations;
using JetBrains.TextControl.Impl;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;

namespace JetBrains.TextControl
{
  public static class ITextControlCaretEx
  {
    public static void MoveTo([NotNull] this ITextControlCaret caret, DocOffsetAndVirtual position, CaretVisualPlacement visualplace)
    {
      if (caret == null)
        throw new ArgumentNullException("caret");

      caret.MoveTo(caret.TextControl.Coords.FromDocOffsetAndVirtual(position), visualplace);
    }

    public static void MoveTo([NotNull] this ITextControlCaret caret, int offset, CaretVisualPlacement visualplace)
    {
      if (caret == null) 
        throw new ArgumentNullException("caret");

      caret.MoveTo(caret.TextControl.Coords.FromDocOffset(offset), visualplace);
    }

    public static void MoveTo([NotNull] this ITextControlCaret caret, TextControlLineColumn posTxt, CaretVisualPlacement visualplace)
    {
      if (caret == null)
        throw new ArgumentNullException("caret");

      caret.MoveTo(caret.TextControl.Coords.FromTextControlLineColumn(posTxt), visualplace);
    }

    public static void MoveTo([NotNull] this ITextControlCaret caret, DocumentCoords posDoc, CaretVisualPlacement visualplace)
    {
      if (caret == null)
        throw new ArgumentNullException("caret");

      caret.MoveTo(caret.TextControl.Coords.FromDocLineColumn(posDoc), visualplace);
    }

    public static void MoveTo([NotNull] this ITextControlCaret caret, Int32<DocLine> line, Int32<DocColumn> column, CaretVisualPlacement visualplace)
    {
      if (caret == null)
        throw new ArgumentNullException("caret");

      // Wraps the separate line and column into DocumentCoords, then takes the same conversion
      // path as the DocumentCoords overload.
      caret.MoveTo(caret.TextControl.Coords.FromDocLineColumn(new DocumentCoords(line, column)), visualplace);
    }

    public static int Offset([NotNull] this ITextControlCaret caret)
    {
      if (caret == null)
        throw new ArgumentNullException("caret");

      // Position is read through its Value and converted back to a plain document offset.
      return caret.Position.Value.ToDocOffset();
    }
  }
}
