/*
 * Selection helpers. DeleteSelection removes every selected range from the document and moves the
 * caret to the start of the first range it deletes. SelectLine selects the caret's line without
 * its line break. Both throw ArgumentNullException for a null control.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Util
{
    public static class TextControlUtil
    {
        public static void DeleteSelection(
            [NotNull] ITextControl textControl)
        {
            if (textControl == null)
                throw new ArgumentNullException("textControl");

            // With nothing selected, the method returns without touching the document or caret.
            if (!textControl.Selection.HasSelection())
                return;

            // reverse order for easier processing
            var ranges = textControl.Selection.Ranges.Value.Reverse().ToList();

            // when deleting the (first) range, the (first) cursor will be moved to its start.
            TextRange rangeToDelete = ranges.First().ToDocRangeNormalized();
            textControl.Document.DeleteText(rangeToDelete);
            textControl.Caret.MoveTo(rangeToDelete.StartOffset, CaretVisualPlacement.DontScrollIfVisible);

            // now delete all the other ranges
            ranges.Skip(1).ForEach(
                delegate(TextControlPosRange range)
                {
                    TextRange rangeToDeleteAgain = range.ToDocRangeNormalized();
                    textControl.Document.DeleteText(rangeToDeleteAgain);
                });
        }

        public static void SelectLine(
            [NotNull] this ITextControl textControl)
        {
            if (textControl == null)
                throw new ArgumentNullException("textControl");

            IDocument doc = textControl.Document;
            // Example: a caret at offset 12 on a line that starts at 10 and ends at 20 before its
            // newline selects the range 10 to 20.
            Int32<DocLine> line = doc.GetCoordsByOffset(textControl.Caret.Offset()).Line;
            // The end excludes the line break, so the newline stays unselected.
            textControl.Selection.SetRange(new TextRange(doc.GetLineStartOffset(line), doc.GetLineEndOffsetNoLineBreak(line)));
        }
    }
}
