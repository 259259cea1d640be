/*
 * Maps between screen, control viewport, canvas, document and text-control line/column coordinates
 * for the standalone text control, forwarding each conversion to its TextControlImpl. Document
 * line/column conversions pass through document offsets with base-class helpers, and screen
 * conversions pass through control and canvas coordinates.
 */
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.Util;
using Size = System.Drawing.Size;

namespace JetBrains.TextControl.Impl
{
    internal sealed class StandaloneTextControlCoordinateConversion : TextControlCoordinateConversionCore
    {
        [NotNull]
        private readonly TextControlImpl StandaloneTextControl;

        public StandaloneTextControlCoordinateConversion(
            [NotNull] TextControlImpl textcontrol) : base(textcontrol)
        {
            StandaloneTextControl = textcontrol;
        }

        public override TextControlLineColumn Canvas_To_TextControlLineColumn(PointEx ptCanvas)
        {
            return StandaloneTextControl.CanvasToVisual(ptCanvas);
        }

        public override TextControlLineColumn DocLineColumn_To_TextControlLineColumn(DocumentCoords doccoords)
        {
            // Goes through a document offset in two steps: document line/column to offset, then
            // offset to text-control position.
            return DocOffset_To_TextControlLineColumn(DocLineColumn_To_DocOffset(doccoords));
        }

        public override TextControlLineColumn DocOffset_To_TextControlLineColumn(DocOffsetAndVirtual docoffset)
        {
            return StandaloneTextControl.TranslateDocOffsToTextControlPos(docoffset);
        }

        public override TextControlLineColumn Screen_To_TextControlLineColumn(Point ptScreen)
        {
            // Screen point to control point, control point to canvas point, then canvas point to
            // line/column.
            return StandaloneTextControl.CanvasToVisual(
                    StandaloneTextControl.ControlToCanvas(StandaloneTextControl.ScreenToControl(ptScreen)));
        }

        public override Rect TextControlLineColumn_To_Canvas(TextControlLineColumn posTxt)
        {
            return StandaloneTextControl.VisualToCanvasRect(posTxt);
        }

        public override DocumentCoords TextControlLineColumn_To_DocLineColumn(TextControlLineColumn posTxt)
        {
            // Mirrors DocLineColumn_To_TextControlLineColumn by going through a document offset.
            return DocOffset_To_DocLineColumn(TextControlLineColumn_To_DocOffset(posTxt));
        }

        public override DocOffsetAndVirtual TextControlLineColumn_To_DocOffset(TextControlLineColumn posTxt)
        {
            return StandaloneTextControl.TranslateTextControlToDoc(posTxt);
        }

        public override Rectangle TextControlLineColumn_To_Screen(TextControlLineColumn posText)
        {
            // The canvas rectangle is rounded to whole pixels and its two corners are shifted by
            // the viewport location into control coordinates. Example: a rect at (100,40) of size
            // 8x16 with the viewport at (0,20) gives control corners (100,20) and (108,36).
            Rectangle rect = Rectangle.Round(StandaloneTextControl.VisualToCanvasRect(posText).ToRectangleF());
            var upperLeft = rect.Location;
            var lowerRight = rect.Location + (Size) rect.Size;
            var shift = GetViewportLocation();
            var shiftedUpperLeft = upperLeft - shift;
            var shiftedLowerRight = lowerRight - shift;
            var controlUpperLeft = StandaloneTextControl.ControlToScreen(shiftedUpperLeft);
            var controlLowerRight = StandaloneTextControl.ControlToScreen(shiftedLowerRight);
            // Built from the two corners after each was mapped to the screen, so the size is the
            // difference between the mapped corners.
            return new Rectangle(controlUpperLeft, (Size) (controlLowerRight - (Size) controlUpperLeft));
        }

        /// <summary>
        /// For this control, viewport coordinates are the control's client coordinates.
        /// </summary>
        protected override Point Screen_To_Viewport(Point ptScreen)
        {
            return StandaloneTextControl.ScreenToControl(ptScreen);
        }

        protected override Point Viewport_To_Screen(Point ptViewport)
        {
            return StandaloneTextControl.ControlToScreen(ptViewport);
        }
    }
}
