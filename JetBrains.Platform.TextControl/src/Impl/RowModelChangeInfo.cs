/*
 * Describes one change for updating the display model. It carries the changed text range and the
 * old length, plus added row bounds, removed rows and canvas update arguments for other code to
 * fill in. It is built from a document change or from a plain range and can be widened later with
 * ExtendRange.
 */
using System;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Impl
{
    /// <summary>
    /// <c>RowModelChangeInfo</c> provides informations about changes to display model. 
    /// </summary>
    public class RowModelChangeInfo
    {
        internal CanvasUpdateArgs canvasUpdateArgs;

        private TextRange myTextRange;
        private int myOldLength;

        public Int32<TextControlLine> myFirstAddedRow;
        public Int32<TextControlLine> myLastAddedRow;
        internal RowImpl[] myRemovedRows;

        public RowModelChangeInfo(DocumentChange change)
        {
            // The range covers the inserted text, from StartOffset to StartOffset + NewLength; the
            // replaced length is kept separately in myOldLength.
            myTextRange = new TextRange(change.StartOffset, change.StartOffset + change.NewLength);
            myOldLength = change.OldLength;
            // MinValue marks that no rows have been recorded as added yet.
            myFirstAddedRow = myLastAddedRow = Int32<TextControlLine>.MinValue;
            myRemovedRows = null;
            canvasUpdateArgs = new CanvasUpdateArgs();
        }

        public RowModelChangeInfo(TextRange range)
        {
            myTextRange = range;
            // For a plain range, the old length equals the range length, as if text of the same
            // size was replaced.
            myOldLength = range.Length;
            myFirstAddedRow = myLastAddedRow = Int32<TextControlLine>.MinValue;
            myRemovedRows = null;
            canvasUpdateArgs = new CanvasUpdateArgs();
        }

        public TextRange TextRange
        {
            get
            {
                return myTextRange;
            }
        }

        public void ExtendRange(TextRange range)
        {
            int lengthBefore = myTextRange.Length;
            myTextRange = myTextRange.Join(range);
            // Old length grows by exactly as much as the range did. Example: range [10,15) with
            // old length 3, extended by [20,25); if Join yields [10,25), the length grows from 5
            // to 15, so the old length becomes 13.
            myOldLength += myTextRange.Length - lengthBefore;
        }

        public int OldLength
        {
            get
            {
                return myOldLength;
            }
        }
    }
}
