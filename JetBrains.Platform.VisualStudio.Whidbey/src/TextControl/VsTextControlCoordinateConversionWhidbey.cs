using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.TextControl;
using JetBrains.VsIntegration.UI;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsHiddenTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsHiddenTextManager;
using IVsLayeredTextView = Microsoft.VisualStudio.TextManager.Interop.IVsLayeredTextView;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;
using IVsTextLayer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextLayer;
using IVsTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using Size = System.Drawing.Size;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
    internal sealed class VsTextControlCoordinateConversionWhidbey : TextControlCoordinateConversionCore
    {
        [NotNull] internal readonly HiddenRegionsManager HiddenTextManager;
        private readonly VsTextControlWhidbey VsTextControl;
        private Width myCharacterWidthApprox;

        public readonly IVsTextView VsView;

        public VsTextControlCoordinateConversionWhidbey([NotNull] VsTextControlWhidbey textcontrol, IVsHiddenTextManager vsHiddenTextManager, IVsTextManager vsTextManager)
            : base(textcontrol)
        {
            VsTextControl = textcontrol;
            HiddenTextManager = new HiddenRegionsManager(textcontrol, vsHiddenTextManager);
            VsView = VsTextControl.VsTextView;
            InitCharWidth(vsTextManager);
        }

        private static DocLineColumnRange MapVsLineColumn_TextControlToDoc_Transparent(TextControlLineColumnRange rangeTopmostLayer)
        {
            return new DocLineColumnRange(new DocumentCoords((Int32<DocLine>)(int)rangeTopmostLayer.Start.Line, (Int32<DocColumn>)(int)rangeTopmostLayer.Start.Column), new DocumentCoords((Int32<DocLine>)(int)rangeTopmostLayer.End.Line, (Int32<DocColumn>)(int)rangeTopmostLayer.End.Column));
        }

        private static TextControlLineColumn ValidateTextControlPosition(IVsTextLayer layer, TextControlLineColumn posTxt, Int32<TextControlColumn> virtualspaces)
        {
            Int32<TextControlLine> lineNumber = posTxt.Line;
            Int32<TextControlColumn> columnNumber = posTxt.Column;
            if (lineNumber < Int32<TextControlLine>.O)
            {
                var ex = new InvalidOperationException($"The document line index is negative.");
                throw ex;
            }

            if (columnNumber < Int32<TextControlColumn>.O)
            {
                var ex = new InvalidOperationException($"The document column index is negative.");
                throw ex;
            }

            if (virtualspaces < Int32<TextControlColumn>.O)
            {
                var ex = new InvalidOperationException($"The virtual spaces number is negative.");
                throw ex;
            }

            // Lines past the layer end are clamped to the last layer line. Virtual spaces are
            // added onto the column.
            if (lineNumber >= layer.GetLineCount())
                lineNumber = layer.GetLineCount().Minus1();

            return new TextControlLineColumn(lineNumber, columnNumber + virtualspaces);
        }

        /// <summary>
        /// Gets view coordinates of a document line/column position
        /// </summary>
        ///
        /// <param name="posDoc"> A document position, cannot be logical </param>
        ///
        /// <returns> A point in view coordinates </returns>
        ///
        internal Point GetSafePointOfLineColumn(DocumentCoords posDoc)
        {
            if (VsTextControl.IsVsDead)
                return Point.Empty;

            VsView.AssertNotNull();

            try
            {
                // Negative coordinates and lines past the document are rejected here. The catch
                // below turns that into a logged Point.Empty rather than an exception for the
                // caller.
                if (posDoc.Line < Int32<DocLine>.O || posDoc.Column < Int32<DocColumn>.O)
                    throw new ArgumentOutOfRangeException("posDoc", posDoc, "Coordinates must not be negative.");
                if (posDoc.Line >= TextControl.Document.GetLineCount())
                    throw new ArgumentOutOfRangeException("posDoc", posDoc, "Line index must not be out of range of valid lines.");

                // Exception from IVsTextView.GetPointOfLineColumn before VS 2010:
                // If there is no value in the incoming parameters, the failure will be silent or will assert (custom edit points can use negative line indexes).
                if (posDoc.Line >= VsView.GetBuffer().GetLineCount())
                    return Point.Empty;

                // GetPointOfLineColumn works in topmost layer coordinates, and would give wrong results if passed a document coordinate that's not visible in the topmost layer
                if (VsView.BaseLineIndexToLocal(posDoc) != null)
                {
                    // Resolves RSRP-150297
                    return VsView.GetPointOfLineColumn(posDoc);
                }

                // Round trip from document to layer and back, with adjacent-point search enabled.
                // This snaps a hidden document position onto a visible one that
                // GetPointOfLineColumn can place.
                DocumentCoords doccoords = MapVsLineColumn_TextControlToDoc(MapVsLineColumn_DocToTextControl(posDoc, true).Value);
                return VsView.GetPointOfLineColumn(doccoords);
            }
            catch (Exception ex)
            {
                Logger.LogException(ReportDocumentPosition(new LoggerException("Could not get the point coordinates of a text position. " + ex.Message, ex, 0), posDoc));
                return Point.Empty;
            }
        }

        /// <summary>
        /// Returns a position of the line 0 column 0 within this particular text control.
        /// </summary>
        internal Point GetZeroLineColPoint()
        {
            return GetSafePointOfLineColumn(new DocumentCoords());
        }

        /// <summary>
        /// Maps VS coordinates to JetBrains text control coordinates.
        /// </summary>
        ///
        /// <param name="posDoc"> Document position. </param>
        /// <param name="bTryAdjacentPoints"> If this document point is hidden, this will try to find a nearby visible point. </param>
        ///
        /// <returns>
        /// Text control position of the given document position, also considering all overlaid layers.
        /// </returns>
        ///
        internal TextControlLineColumn? MapVsLineColumn_DocToTextControl(DocumentCoords posDoc, bool bTryAdjacentPoints)
        {
            // Once the VS view is gone, every conversion in this class returns a neutral default
            // instead of touching COM objects.
            if (VsTextControl.IsVsDead)
                return new TextControlLineColumn();
            try
            {
                IVsTextBuffer buffer = VsTextControl.VsTextView.GetBuffer();
                IVsTextLayer topmostLayer = VsView.GetTopmostLayer();
                // Without a topmost layer there is no hidden text. The view maps directly, falling
                // back to 0/0.
                if (topmostLayer.IsNull)
                    return VsView.BaseLineIndexToLocal(posDoc) ?? new TextControlLineColumn();
                var line = posDoc.Line;
                var column = posDoc.Column;
                if (line < Int32<DocLine>.O)
                    throw new ArgumentOutOfRangeException("posDoc", posDoc, "The line number must not be negative.");
                if (column < Int32<DocColumn>.O)
                    throw new ArgumentOutOfRangeException("posDoc", posDoc, "The column number must not be negative.");


                // We distinguish the so called virtualspaces from other line columns.
                // The purpose is to make it possible for coordinate conversion methods to populate
                // the resulting TextControlLineColumn with values that can be assigned to caret.

                if (line >= buffer.GetLineCount())
                {
                    if (TextControlManager.OptionTrace)
                        Logger.LogMessage("[VsTextControl] MapVsLineColumn_DocToTextControl line number {0} out of range, buffer has {1} lines.", line, buffer.GetLineCount());
                    line = buffer.GetLineCount().Minus1();
                }

                var linelength = buffer.GetLengthOfLine(line);
                var col = Int32<DocColumn>.Min(column, linelength);
                // Columns beyond the buffer line length are virtual spaces. For example, column 12
                // on a 9-character line gives col 9 and 3 virtual spaces.
                var virtualspaces = (int)Int32<DocColumn>.Max(Int32<DocColumn>.O, column - linelength);

                TextControlLineColumn? maybetxt = topmostLayer.BaseLineIndexToLocal(new DocumentCoords(line, col));
                if (maybetxt != null)
                {
                    // The layer line length is 0 when the mapped line lies past the layer's end.
                    // This keeps GetLengthOfLine within range.
                    var layerlinelength = maybetxt.Value.Line < topmostLayer.GetLineCount() ? topmostLayer.GetLengthOfLine(maybetxt.Value.Line) : Int32<TextControlColumn>.O;
                    return ValidateTextControlPosition(topmostLayer,
                                                       maybetxt.Value,
                                                       Math.Abs((int)(layerlinelength - maybetxt.Value.Column)) < 2
                                                           ? (Int32<TextControlColumn>)virtualspaces
                                                           : Int32<TextControlColumn>.O);
                }

                // Callers that pass false receive null for hidden positions instead of a
                // substitute position.
                if (!bTryAdjacentPoints)
                    return null;

                // Not mapped ==> might be hidden: lets find an adjacent visible position
                // ANYTHING -> PREVIOUS CHAR OF THIS LINE -> PREVIOUS LINE (assume begin of line)
                for (var c = col; c >= Int32<DocColumn>.O && maybetxt == null; c--)
                    maybetxt = topmostLayer.BaseLineIndexToLocal(new DocumentCoords(line, c));
                for (var ln = line; ln >= Int32<DocLine>.O && maybetxt == null; ln--)
                    maybetxt = topmostLayer.BaseLineIndexToLocal(new DocumentCoords(ln, Int32<DocColumn>.O));

                // If nothing maps, the result is line 0, column 0. The found position gets no
                // virtual spaces because it is no longer the requested column.
                return maybetxt == null ? new TextControlLineColumn() : ValidateTextControlPosition(topmostLayer, maybetxt.Value, Int32<TextControlColumn>.O);
            }
            catch (Exception ex)
            {
                Logger.LogException(ReportDocumentPosition(new Exception("Failed to map VS line-column from Document to Text Control.", ex), posDoc));
                return new TextControlLineColumn();
            }
        }

        //
        // Used by Canvas_To_TextControlLineColumn
        //
        private DocumentCoords CanvasToDocLineColumn_Col(Point origin, PointEx canvas, Int32<DocLine> line, Int32<DocColumn> iColumnsLeft, Int32<DocColumn> iColumnsRight)
        {
            // An empty or inverted range returns the left bound directly and never enters the
            // search.
            if (iColumnsRight <= iColumnsLeft)
                // #RSRP-61250 hitting a column in editor with a mouse for SetCaret action when the text inside a block selection may cause a stack overflow
                return new DocumentCoords(line, iColumnsLeft);

            while (iColumnsRight - iColumnsLeft > Int32<DocColumn>.I)
            {
                var col = (iColumnsLeft + iColumnsRight) >> 1;
                var pos = new DocumentCoords(line, col);
                var point = TextControlLineColumnToCanvasCore((POINT)origin, pos);

                // The midpoint equals a bound only when the range has no room left, so the loop
                // stops instead of spinning.
                if (col == iColumnsRight || col == iColumnsLeft)
                    break;

                if (point.X > canvas.X)
                    iColumnsRight = col;
                else
                    iColumnsLeft = col;
            }

            PointEx roughcanvas = TextControlLineColumnToCanvasCore((POINT)origin, new DocumentCoords(line, iColumnsRight));
            // The end-of-line test compares against length minus one, which is the right bound
            // used by callers for lines not inside a collapsed region.
            bool eol = iColumnsRight == TextControl.Document.GetLineLength(line).Minus1();

            if (eol)
            {
                // On the last column of the line, extra columns past the text are estimated from
                // the average character width. For example, 30 px past the point with a width of
                // 7.5 px gives 4 extra virtual columns, as the division truncates.
                return new DocumentCoords(line, iColumnsRight + (Int32<DocColumn>)((canvas.X - roughcanvas.X) / myCharacterWidthApprox));
            }

            return new DocumentCoords(line, roughcanvas.X >= canvas.X ? iColumnsLeft : iColumnsRight);
        }

        private Size GetViewportPaddingInClientArea()
        {
            // The difference between where 0/0 is drawn in the client area and the viewport's
            // canvas location gives the offset between client and viewport coordinates.
            Point x00 = GetZeroLineColPoint(); // It is the point of the viewport in the client area of the view
            var point = new Point() - GetViewportLocation(); // It is the point of the viewport in our canvas of the view
            return (Size)(x00 - (Size)point);
        }

        private void InitCharWidth(IVsTextManager vsTextManager)
        {
            // The width of 'm' in the editor font serves as the approximate character width for
            // extrapolating columns past line end. The Graphics object is released even if font
            // lookup fails.
            Graphics graphics = Graphics.FromHwnd(VsTextControl.VsTextView.GetWindowHandle());
            try
            {
                using (Font font = VsFontsManager.GetVSEditorFont(vsTextManager))
                {
                    myCharacterWidthApprox = TextControlUtil.ObtainCharacterSize(font, graphics, 'm').Width;
                }
            }
            finally
            {
                graphics?.Dispose();
            }
        }

        private DocLineColumnRange MapVsLineColumn_TextControlToDoc(TextControlLineColumnRange rangeTopmostLayer)
        {
            if (VsTextControl.IsVsDead)
                return new DocLineColumnRange();

            // A view that is not layered has no hidden text, so coordinates are copied one-to-one.
            if (!(VsView.RawNotNull is IVsLayeredTextView))
                return MapVsLineColumn_TextControlToDoc_Transparent(rangeTopmostLayer);

            IVsTextLayer layer = VsView.GetTopmostLayer();
           
            // Both ends are mapped from the start of their rows. The end is then widened to the
            // full length of its document line, so the range covers whole lines.
            TextControlLineColumn iStart = rangeTopmostLayer.Start.GetStartOfRow();
            DocumentCoords doccoordsStart = layer.LocalLineIndexToBase(iStart) ?? new DocumentCoords();

            TextControlLineColumn iEnd = rangeTopmostLayer.End.GetStartOfRow();
            Int32<TextControlLine> totalLines = layer.GetLineCount();
            // The end is clamped to the last layer line and the last buffer line. The zero-count
            // check avoids producing line -1.
            if (totalLines > Int32<TextControlLine>.O && iEnd.Line >= totalLines)
                iEnd = new TextControlLineColumn(totalLines - Int32<TextControlLine>.I, iEnd.Column);
            DocumentCoords doccoordsEnd = layer.LocalLineIndexToBase(iEnd) ?? new DocumentCoords();
            IVsTextBuffer buffer = VsView.GetBuffer();
            Int32<DocLine> totalLinesBase = buffer.GetLineCount();
            if (totalLinesBase > Int32<DocLine>.O && doccoordsEnd.Line >= totalLinesBase)
                doccoordsEnd = new DocumentCoords(totalLinesBase.Minus1(), doccoordsEnd.Column);
            doccoordsEnd = new DocumentCoords(doccoordsEnd.Line, buffer.GetLengthOfLine(doccoordsEnd.Line));

            return new DocLineColumnRange(doccoordsStart, doccoordsEnd);
        }

        private DocumentCoords MapVsLineColumn_TextControlToDoc(TextControlLineColumn posTxt)
        {
            // Negative input throws to the caller here, before the try block. The later checks
            // inside the try would be logged instead.
            if (posTxt.Line < Int32<TextControlLine>.O)
                throw ReportTextControlPosition(new ArgumentException("The line number must not be negative."), posTxt);

            if (posTxt.Column < Int32<TextControlColumn>.O)
                throw ReportTextControlPosition(new ArgumentException("The column number must not be negative."), posTxt);

            if (VsTextControl.IsVsDead)
                return new DocumentCoords();

            try
            {
                IVsTextLayer layer = VsView.GetTopmostLayer();
                // Without a topmost layer, the view's own mapping is used, falling back to 0/0.
                if (layer.IsNull)
                    // View not adjusted for transparency
                    return VsView.LocalLineIndexToBase(posTxt) ?? new DocumentCoords();

                var line = posTxt.Line;
                var column = posTxt.Column;
                if (line < Int32<TextControlLine>.O)
                    throw new ArgumentOutOfRangeException("posTxt", posTxt, "The line number must not be negative.");
                if (column < Int32<TextControlColumn>.O)
                    throw new ArgumentOutOfRangeException("posTxt", posTxt, "The column number must not be negative.");


                // We distinguish the so called virtualspaces from other line columns.
                // The purpose is to make it possible for coordinate conversion methods to populate
                // the resulting TextControlLineColumn with values that can be assigned to caret.

                if (line >= layer.GetLineCount())
                {
                    // Lines past the layer end are clamped to the last layer line, and this is
                    // logged only when tracing is on.
                    if (TextControlManager.OptionTrace)
                        Logger.LogMessage("[VsTextControl] MapVsLineColumn_TextControlToDoc line number {0} out of range, layer has {1} lines.", line, layer.GetLineCount());
                    line = layer.GetLineCount().Minus1();
                }
                var linelength = layer.GetLengthOfLine(line);
                var col = Int32<TextControlColumn>.Min(column, linelength);
                var virtualspaces = (int)Int32<TextControlColumn>.Max(Int32<TextControlColumn>.O, column - linelength);

                DocumentCoords? maybe_doccoords = layer.LocalLineIndexToBase(new TextControlLineColumn(line, col));
                if (maybe_doccoords != null)
                {
                    DocumentCoords doccoords = maybe_doccoords.Value;
                    // This mirrors the doc-to-layer direction. Virtual spaces are kept only if the
                    // document position is within one column of its line end.
                    return ValidateDocumentPosition(doccoords,
                                                    doccoords.Line < VsTextControl.Document.GetLineCount() && Math.Abs((int)(VsTextControl.Document.GetLineLength(doccoords.Line) - doccoords.Column)) < 2
                                                        ? (Int32<DocColumn>)virtualspaces
                                                        : Int32<DocColumn>.O);
                }

                // Not mapped ==> might be hidden: lets find an adjacent visible position
                // ANYTHING -> PREVIOUS CHAR OF THIS LINE -> PREVIOUS LINE (assume begin of line)
                for (var c = col; c >= Int32<TextControlColumn>.O && maybe_doccoords == null; c--)
                    maybe_doccoords = layer.LocalLineIndexToBase(new TextControlLineColumn(line, c));
                for (var ln = line; ln >= Int32<TextControlLine>.O && maybe_doccoords == null; ln--)
                    maybe_doccoords = layer.LocalLineIndexToBase(new TextControlLineColumn(ln, Int32<TextControlColumn>.O));

                return maybe_doccoords == null ? new DocumentCoords() : ValidateDocumentPosition(maybe_doccoords.Value, Int32<DocColumn>.O);
            }
            catch (Exception ex)
            {
                Logger.LogException(ReportTextControlPosition(new Exception("Failed to map VS line-column from Text Control to Document.", ex), posTxt));
                return new DocumentCoords();
            }
        }

        private Exception ReportDocumentPosition(Exception ex, DocumentCoords posDoc)
        {
            return ex;
        }

        private Exception ReportTextControlPosition(Exception ex, TextControlLineColumn posTxt)
        {
            IVsTextLayer layer = VsView.GetTopmostLayer();

            return ex;
        }

        private PointEx TextControlLineColumnToCanvasCore(POINT origin, DocumentCoords posDoc)
        {
            POINT point = (POINT)GetSafePointOfLineColumn(posDoc);

            // Canvas points are window points made relative to the 0/0 point, so document 0/0 sits
            // at canvas origin.
            return new PointEx(new X((float)(point.x - origin.x)), new Y((float)(point.y - origin.y)));
        }

        private DocumentCoords ValidateDocumentPosition(DocumentCoords posDoc, Int32<DocColumn> virtualspaces)
        {
            Int32<DocLine> lineNumber = posDoc.Line;
            Int32<DocColumn> columnNumber = posDoc.Column;
            if (lineNumber < Int32<DocLine>.O)
            {
                var ex = new InvalidOperationException($"The document line index is negative.");
                throw ex;
            }

            if (columnNumber < Int32<DocColumn>.O)
            {
                var ex = new InvalidOperationException($"The document column index is negative.");
                throw ex;
            }

            if (virtualspaces < Int32<DocColumn>.O)
            {
                var ex = new InvalidOperationException($"The virtual spaces number is negative.");
                throw ex;
            }

            // Lines past the document end are clamped to the last document line. Virtual spaces
            // are added onto the column.
            if (lineNumber >= VsTextControl.Document.GetLineCount())
                lineNumber = VsTextControl.Document.GetLineCount().Minus1();

            return new DocumentCoords(lineNumber, columnNumber + virtualspaces);
        }

        public override TextControlLineColumn Canvas_To_TextControlLineColumn(PointEx canvas)
        {
            if (VsTextControl.IsVsDead)
                return new TextControlLineColumn();

            Int32<DocLine> linecount = TextControl.Document.GetLineCount();

            // An empty document has no line to hit, so the result is 0/0.
            if (linecount == Int32<DocLine>.O)
                return new TextControlLineColumn();

            IVisualPositionRangesHash visiblecollapsedregionshash = HiddenTextManager.GetVisibleCollapsedRegionsHash();
            // Every probe below is measured relative to the point of document 0/0.
            POINT origin = (POINT)GetSafePointOfLineColumn(new DocumentCoords());

            // searching for a hmax-coordinate line containing canvas
            var iLinesTop = Int32<DocLine>.O;
            var iLinesBottom = linecount - Int32<DocLine>.I;
            for (;;)
            {
                // Binary search over document lines for the line containing canvas.Y. It stops
                // when top and bottom are adjacent or equal, which also covers a one-line
                // document.
                if (iLinesBottom - iLinesTop <= Int32<DocLine>.I)
                    break;
                var iLinesMiddle = (iLinesTop + iLinesBottom) >> 1;
                DocLineColumnRange? visiblecollapsedregion = visiblecollapsedregionshash.FindContainingRangeByLine(iLinesMiddle);

                // This middle point will not be reasonable in terms of cursor navigation because it will be within collapsed text
                PointEx middlepoint;
                // A collapsed region spans several document lines drawn on one row. The probe
                // point is its start or end, depending on which side canvas.Y lies, so the search
                // does not land inside hidden text.
                if (visiblecollapsedregion != null)
                {
                    PointEx middlepoint1 = TextControlLineColumnToCanvasCore((POINT)origin, visiblecollapsedregion.Value.Start);
                    PointEx middlepoint2 = TextControlLineColumnToCanvasCore((POINT)origin, visiblecollapsedregion.Value.End);

                    // good way to get rid of the 'unreachable position due to a text hiding region below'
                    middlepoint = canvas.Y <= middlepoint1.Y ? middlepoint1 : middlepoint2;
                }
                else
                {
                    var hiddenpos = new DocumentCoords(iLinesMiddle, Int32<DocColumn>.O);
                    // A line outside any collapsed region is treated as a one-point range. This
                    // lets the bound update below use Start and End the same way.
                    visiblecollapsedregion = new DocLineColumnRange(hiddenpos);
                    middlepoint = TextControlLineColumnToCanvasCore((POINT)origin, visiblecollapsedregion.Value.Start);
                }

                if (iLinesTop == iLinesMiddle || iLinesBottom == iLinesMiddle)
                    break;

                // line preceeding iLinesMiddle is higher (pretty much the same logic as canvas.X is relative to middlepoint.X)
                if (canvas.Y < middlepoint.Y)
                    iLinesBottom = visiblecollapsedregion.Value.Start.Line;
                else
                    iLinesTop = visiblecollapsedregion.Value.End.Line;
            }

            // The choice is between the two remaining candidate lines. If the bottom line starts
            // at or below the click, the top line is used.
            var chosenline = TextControlLineColumnToCanvasCore((POINT)origin, new DocumentCoords(iLinesBottom, Int32<DocColumn>.O)).Y >= canvas.Y ? iLinesTop : iLinesBottom;

            DocLineColumnRange? chosenpolyregion = visiblecollapsedregionshash.FindContainingRangeByLine(chosenline);
            DocumentCoords docpos;
            if (chosenpolyregion != null)
            {
                // On a collapsed row, columns are searched both before the region start and after
                // the region end. The closer horizontal hit wins.
                DocumentCoords doccoords1 = CanvasToDocLineColumn_Col((Point)origin, canvas, chosenpolyregion.Value.Start.Line, Int32<DocColumn>.O, chosenpolyregion.Value.Start.Column); // to the left of the possible hidden dogleg to the left
                DocumentCoords doccoords2 = CanvasToDocLineColumn_Col((Point)origin, canvas, chosenpolyregion.Value.End.Line, chosenpolyregion.Value.End.Column, TextControl.Document.GetLineLength(chosenpolyregion.Value.End.Line).Minus1()); // to the right of the possible closing hidden dogleg to the right

                PointEx point1 = TextControlLineColumnToCanvasCore(origin, doccoords1);
                PointEx point2 = TextControlLineColumnToCanvasCore(origin, doccoords2);

                var diff1 = point1.X - canvas.X;
                var diff2 = point2.X - canvas.X;

                docpos = Math.Abs(diff1.Value) < Math.Abs(diff2.Value) ? doccoords1 : doccoords2;
            }
            else
                docpos = CanvasToDocLineColumn_Col((Point)origin, canvas, chosenline, Int32<DocColumn>.O, TextControl.Document.GetLineLength(chosenline) - Int32<DocColumn>.I);

            // The result is clamped so it is never negative before being mapped back into
            // text-control coordinates. The line upper bound passed is the line count itself, not
            // the count minus one.
            docpos = new DocumentCoords(docpos.Line.Limited(Int32<DocLine>.O, TextControl.Document.GetLineCount()), Int32<DocColumn>.Max(Int32<DocColumn>.O, docpos.Column));
            return DocLineColumn_To_TextControlLineColumn(docpos);
        }

        public override TextControlLineColumn DocLineColumn_To_TextControlLineColumn(DocumentCoords doccoords)
        {
            return MapVsLineColumn_DocToTextControl(doccoords, true).Value;
        }

        public override TextControlLineColumn DocOffset_To_TextControlLineColumn(DocOffsetAndVirtual docoffset)
        {
            return DocLineColumn_To_TextControlLineColumn(DocOffset_To_DocLineColumn(docoffset));
        }

        public override TextControlLineColumn Screen_To_TextControlLineColumn(Point ptScreen)
        {
            Point ptViewport = Screen_To_Viewport(ptScreen);
            // Viewport points are offset by the viewport location to give canvas coordinates.
            Point ptCanvas = ptViewport + GetViewportLocation(); // hereinafter canvas is a virtual plane in infinite coordinates
            return Canvas_To_TextControlLineColumn(new PointEx(ptCanvas));
        }

        public override Rect TextControlLineColumn_To_Canvas(TextControlLineColumn posTxt)
        {
            // A dead view yields a 1x1 rectangle at the origin, so callers never get an empty
            // size.
            if (VsTextControl.IsVsDead)
                return new Rect(new PointEx(), new JetBrains.TextControl.Graphics.Size(new SizeF(1, 1)));

            // 1) find the screen point
            DocumentCoords posDoc = TextControlLineColumn_To_DocLineColumn(posTxt);

            // -- direct method
            Point origin = GetZeroLineColPoint();

            Point scrPoint = GetSafePointOfLineColumn(posDoc); // Vs-provided value is the columns begin. Subtracting logical 0/0 Point
            // The width is the distance to the next column's point. It is wrong when that next
            // position is on another visual row.
            Point scrPointPlus1 = GetSafePointOfLineColumn(new DocumentCoords(posDoc.Line, posDoc.Column.Plus1()));

            // The rectangle is shifted by the 0/0 point, giving canvas coordinates that match
            // TextControlLineColumnToCanvasCore.
            return new Rect(new RectangleF((System.Drawing.PointF)(scrPoint - (Size)origin), new SizeF(scrPointPlus1.X - scrPoint.X, VsView.GetLineHeight().Value)));
        }

        public override DocumentCoords TextControlLineColumn_To_DocLineColumn(TextControlLineColumn posTxt)
        {
            return MapVsLineColumn_TextControlToDoc(posTxt);
        }

        public override DocOffsetAndVirtual TextControlLineColumn_To_DocOffset(TextControlLineColumn posTxt)
        {
            return DocLineColumn_To_DocOffset(TextControlLineColumn_To_DocLineColumn(posTxt));
        }

        public override Rectangle TextControlLineColumn_To_Screen(TextControlLineColumn posTxt)
        {
            if (VsTextControl.IsVsDead)
                return new Rectangle(new Point(), new Size(1, 1));

            DocumentCoords posDoc = TextControlLineColumn_To_DocLineColumn(posTxt);
            Point location = GetSafePointOfLineColumn(posDoc);

            Point locationNext = GetSafePointOfLineColumn(new DocumentCoords(posDoc.Line, posDoc.Column.Plus1()));

            // Strong assumption is that the very next position to a given is at the same line. It is not always right.
            var rect = new Rectangle(location, new Size(locationNext.X - location.X, (int)VsView.GetLineHeight().Value));

            // GetPointOfLineColumn yields client coordinates of the view window, which are
            // converted here to screen pixels.
            return User32Dll.Helpers.ClientToScreen(VsView.GetWindowHandle(), rect);
        }

        protected override Point Screen_To_Viewport(Point ptScreen)
        {
            if (VsTextControl.IsVsDead)
                return Point.Empty;

            if (VsView.GetWindowHandle() == IntPtr.Zero)
            {
                // HWND is null when VsView is ContentType Disassembly.
                return Point.Empty;
            }

            Point ptClient = User32Dll.Helpers.ScreenToClient(VsView.GetWindowHandle(), ptScreen);
            // Removing the padding between the client area and the viewport makes this the exact
            // inverse of Viewport_To_Screen.
            Point ptViewport = ptClient - GetViewportPaddingInClientArea();

            return ptViewport;
        }

        protected override Point Viewport_To_Screen(Point ptViewport)
        {
            if (VsTextControl.IsVsDead)
                return Point.Empty;

            if (VsView.GetWindowHandle() == IntPtr.Zero)
            {
                // HWND is null when VsView is ContentType Disassembly.
                return Point.Empty;
            }

            Point ptClient = ptViewport + GetViewportPaddingInClientArea();
            Point ptScreen = User32Dll.Helpers.ClientToScreen(VsView.GetWindowHandle(), ptClient);

            return ptScreen;
        }
    }
}
