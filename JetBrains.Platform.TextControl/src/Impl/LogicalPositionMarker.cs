/*
 * Pins a position to a document: the offset lives in a zero-length range marker on the document,
 * while the virtual column delta is kept as a fixed value. LogicalPosition rebuilds the pair from
 * the marker's current start, so edits move the offset but never the delta. IsValid reports
 * whether the marker is still valid.
 */
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Impl
{
    internal class LogicalPositionMarker
    {
        private readonly IRangeMarker myRangeMarker;
        private readonly Int32<TextControlColumn> myVirtualDelta;

        internal LogicalPositionMarker(IDocument document, DocOffsetAndVirtual logicalPosition)
        {
            myRangeMarker = new TextRange(logicalPosition.Offset).CreateRangeMarker(document);
            myVirtualDelta = logicalPosition.TextControlVirtualDelta;
        }

        internal DocOffsetAndVirtual LogicalPosition
        {
            get
            {
                return new DocOffsetAndVirtual(myRangeMarker.Range.StartOffset, myVirtualDelta);
            }
        }

        public bool IsValid
        {
            get
            {
                return myRangeMarker.IsValid;
            }
        }
    }
}
