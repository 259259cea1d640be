using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;

namespace JetBrains.VsIntegration.DevTen.Interop.Shim
{
    /// <summary>
    /// Converts positions between the editor's snapshot and virtual-space points and the add-in's
    /// document and text-control coordinates.
    /// </summary>
    public static class ConversionDevTen
    {
        /// <summary> Return a document location off the specified VS virtual snapshot point. </summary>
        /// <param name="vpt"> The VS virtual snapshot point to base the Document Coordinates off. </param>
        public static DocumentCoords AsDocLineColumn(this VirtualSnapshotPoint vpt)
        {
            // A default-constructed point has no snapshot, and GetContainingLine would fail on it.
            vpt.AssertValid();

            var container = vpt.Position.GetContainingLine();
            var docline = container.LineNumber;
            var doccolumnzerobased = vpt.Position.Position - container.Start.Position;
            // Virtual spaces past the end of a line are folded into the column. For example, a
            // line starting at offset 100, a position of 104 and 3 virtual spaces give column 7.
            var doccolumnwithvirtualspaces = doccolumnzerobased + vpt.VirtualSpaces;
            return new DocumentCoords((Int32<DocLine>)docline, (Int32<DocColumn>)doccolumnwithvirtualspaces);
        }

        /// <summary> Return a DocOffsetAndVirtual off the spcieid VS virtual snapshot point. </summary>
        /// <param name="vpt"> The VS virtual snapshot point to create the offsets from. </param>
        public static DocOffsetAndVirtual AsDocOffsetAndVirtual(this VirtualSnapshotPoint vpt)
        {
            vpt.AssertValid();

            // The offset stays in the real text, and virtual spaces are carried separately as the
            // delta.
            return new DocOffsetAndVirtual(vpt.Position.Position, (Int32<TextControlColumn>)vpt.VirtualSpaces);
        }

        /// <summary>
        /// Guard that returns its input, so it can be chained inline after a conversion.
        /// </summary>
        public static SnapshotPoint AssertValid(this SnapshotPoint pt)
        {
            if (pt.Snapshot == null)
                throw new InvalidOperationException(string.Format("The SnapshotPoint has been zeroed out."));
            return pt;
        }

        public static VirtualSnapshotPoint AssertValid(this VirtualSnapshotPoint vpt)
        {
            if (vpt.Position.Snapshot == null)
                throw new InvalidOperationException(string.Format("The VirtualSnapshotPoint has been zeroed out."));
            return vpt;
        }

        /// <summary> Get a text control line and column given the VS virtual snapshot point. </summary>
        /// <param name="vpt"> The VS virtual snapshot point to transform. </param>
        /// <returns> The text control line and column equivalent. </returns>
        public static TextControlLineColumn AsTextControlLineColumn(this VirtualSnapshotPoint vpt)
        {
            vpt.AssertValid();

            var container = vpt.Position.GetContainingLine();
            var docline = container.LineNumber;
            var doccolumnzerobased = vpt.Position.Position - container.Start.Position;
            var doccolumnwithvirtualspaces = doccolumnzerobased + vpt.VirtualSpaces;
            // Same arithmetic as AsDocLineColumn, but the result is typed as text-control
            // coordinates.
            return new TextControlLineColumn((Int32<TextControlLine>)docline, (Int32<TextControlColumn>)doccolumnwithvirtualspaces);
        }

        /// <summary> This version goes straight to the top buffer irrespective of how many source views there are. </summary>
        public static SnapshotPoint? MapUpToTop2(this IBufferGraph graph, SnapshotPoint pointNonTop, PointTrackingMode pointTrackingMode, PositionAffinity positionAffinity)
        {
            // Maps straight to the graph's top buffer in one call, rather than walking through
            // intermediate projection buffers.
            return graph.MapUpToBuffer(pointNonTop, pointTrackingMode, positionAffinity, graph.TopBuffer);
        }

        /// <summary> Convert the position to a VS virtual snapshot point. </summary>
        /// <param name="pos"> The pos. </param>
        /// <exception cref="ArgumentNullException"> The position parameter is null. </exception>
        public static VirtualSnapshotPoint ToDocVsVirtualSnapshotPoint([NotNull] this ITextControlPos pos)
        {
            if (pos == null)
                throw new ArgumentNullException("pos");
            // Only the DevTen text control carries a VS text view to resolve the point against.
            var textControl = pos.TextControl as JetBrains.VsIntegration.DevTen.TextControl.VsTextControlDevTen;
            if (textControl == null)
            {
                var ex = new InvalidOperationException(string.Format("Cannot get a virtual snapshot point for the text control position because the underlying text control is not a DevTen text control."));
                throw ex;
            }
            return pos.ToDocOffsetAndVirtual().ToVsVirtualSnapshotPoint(textControl.VsTextView).AssertValid();
        }

        /// <summary> Get JetBrains text range as VS span. </summary>
        /// <param name="range"> The JetBrains text range to convert to a VS span. </param>
        public static Span ToSpan(this TextRange range)
        {
            return Span.FromBounds(range.StartOffset, range.EndOffset);
        }

        /// <summary> Convert a document offset + virtual delta and Jet convetion to VS conventions. </summary>
        /// <param name="docoffs"> The document offset and optional virtual delta for virtual spaces. </param>
        /// <exception cref="InvalidOperationException"> The document offset is negative. </exception>
        public static VirtualSnapshotPoint ToVsVirtualSnapshotPoint(this DocOffsetAndVirtual docoffs, [NotNull] ITextView textview)
        {
            if (textview == null)
                throw new ArgumentNullException("textview");

            var snapshot = textview.TextSnapshot;

            if (docoffs.Offset < 0)
                throw new InvalidOperationException(string.Format("The document offset is negative."));

            // Offsets past the end are clamped to Length, which is a valid position just after the
            // last character.
            var offsetvalid = Math.Min(docoffs.Offset, snapshot.Length); // snapshot span can be up to including end
            if (docoffs.TextControlVirtualDelta < Int32<TextControlColumn>.O)
                throw new InvalidOperationException(string.Format("The virtual delta is negative."));

            var virtualdistance = (int)docoffs.TextControlVirtualDelta;
            if (virtualdistance > 0)
            {
                // ensure virtual spaces only allowed at end of line, not in middle
                var endline = snapshot.GetLineFromPosition(offsetvalid).End; // [0 .. Length]
                // Virtual spaces are kept only when the offset is at the end of a line. Elsewhere
                // they are dropped silently rather than rejected.
                if (offsetvalid != endline.Position)
                {
                    virtualdistance = 0;
                }
            }

            return new VirtualSnapshotPoint(new SnapshotPoint(snapshot, offsetvalid), virtualdistance).AssertValid();
        }

        /// <summary> Convert a document line and column to a VS virtual snapshot point. </summary>
        /// <param name="posDoc"> The JetBrains coordinates to make into a VS virtual snapshot point. </param>
        public static VirtualSnapshotPoint ToVsVirtualSnapshotPoint(this DocumentCoords posDoc, [NotNull] ITextView textview)
        {
            if (textview == null)
                throw new ArgumentNullException("textview");
            if (posDoc.Line < Int32<DocLine>.O)
            {
                var ex = new InvalidOperationException(string.Format("The document line index is negative."));
                throw ex;
            }
            if (posDoc.Column < Int32<DocColumn>.O)
            {
                var ex = new InvalidOperationException(string.Format("The document column index is negative."));
                throw ex;
            }

            // Document coordinates are resolved against the text snapshot.
            return textview.TextSnapshot.ToVsVirtualSnapshotPointRaw((int)posDoc.Line, (int)posDoc.Column);
        }

        /// <summary> Convert a text control line and column to a VS virtual snapshot point. </summary>
        /// <param name="posTxt"> The JetBrains text control coordinates to make into a VS virtual snapshot point. </param>
        public static VirtualSnapshotPoint ToVsVirtualSnapshotPoint(this TextControlLineColumn posTxt, [NotNull] ITextView textview)
        {
            if (textview == null)
                throw new ArgumentNullException("textview");
            if (posTxt.Line < Int32<TextControlLine>.O)
            {
                var ex = new InvalidOperationException(string.Format("The text control line index is negative."));
                throw ex;
            }
            if (posTxt.Column < Int32<TextControlColumn>.O)
            {
                var ex = new InvalidOperationException(string.Format("The text control column index is negative."));
                throw ex;
            }

            // Text control coordinates are resolved against the visual snapshot, which may differ
            // from the text snapshot under projection or folding.
            return textview.VisualSnapshot.ToVsVirtualSnapshotPointRaw((int)posTxt.Line, (int)posTxt.Column);
        }

        /// <summary> Convert line and column numbers to a snapshot virtual point. </summary>
        /// <param name="snapshot"> The text snapshot. </param>
        /// <param name="nLine"> The zero based line. </param>
        /// <param name="nCol"> The zero based column. </param>
        private static VirtualSnapshotPoint ToVsVirtualSnapshotPointRaw(this ITextSnapshot snapshot, int nLine, int nCol)
        {
            if (nLine >= snapshot.LineCount)
            {
                // Lines past the end are clamped to the last line. Columns are not rejected
                // either; they become virtual spaces.
                nLine = snapshot.LineCount - 1;
            }

            var line = snapshot.GetLineFromLineNumber(nLine);

            int offsetMax = line.End - line.Start;
            int columnValid = Math.Min(offsetMax, nCol);
            // The part of the column past the line end becomes virtual space. For example, a
            // 4-character line with column 7 gives offset 4 plus 3 virtual spaces.
            int virtualdistance = Math.Max(nCol - offsetMax, 0);

            VirtualSnapshotPoint position;
            try
            {
                position = new VirtualSnapshotPoint(new SnapshotPoint(snapshot, line.Start.Position + columnValid), virtualdistance).AssertValid();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // On any failure, the error is logged and the start of the snapshot is returned,
                // so callers always get a point.
                position = new VirtualSnapshotPoint(snapshot, 0).AssertValid();
            }
            return position;
        }
    } // class ConversionDevTen
}
