/*
 * Converts between canvas points, screen points, document offsets and line/column positions for
 * the RichTextBox. Text control lines and columns are taken to be the same numbers as document
 * lines and columns. Point lookups use the box's GetCharIndexFromPosition and
 * GetPositionFromCharIndex. Screen conversions pass through viewport coordinates, using Win32
 * ScreenToClient and ClientToScreen on the box handle, and give the empty point when the control
 * is disposed or has no handle.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.EditBoxTextControl
{
  public class EditBoxTextControlCoordinateConversion : TextControlCoordinateConversionCore
  {
    private readonly EditBoxTextControl myEditBoxTextControl;

    public EditBoxTextControlCoordinateConversion([NotNull] EditBoxTextControl textcontrol) : base(textcontrol)
    {
      myEditBoxTextControl = textcontrol;
    }

    /// <inheritdoc/>
    public override TextControlLineColumn Canvas_To_TextControlLineColumn(PointEx ptCanvas)
    {
      // Canvas coordinates are truncated to int before the lookup. The box returns the nearest
      // character index, so the result never has virtual spaces.
      return DocOffset_To_TextControlLineColumn(new DocOffsetAndVirtual(myEditBoxTextControl.EditBox.GetCharIndexFromPosition(new Point((int)ptCanvas.X.Value, (int)ptCanvas.Y.Value))));
    }

    /// <inheritdoc/>
    public override TextControlLineColumn DocLineColumn_To_TextControlLineColumn(DocumentModel.DocumentCoords doccoords)
    {
      return new TextControlLineColumn((Int32<TextControlLine>)(int)doccoords.Line, (Int32<TextControlColumn>)(int)doccoords.Column);
    }

    /// <inheritdoc/>
    public override TextControlLineColumn DocOffset_To_TextControlLineColumn(DocOffsetAndVirtual docoffset)
    {
      return DocLineColumn_To_TextControlLineColumn(DocOffset_To_DocLineColumn(docoffset));
    }

    /// <inheritdoc/>
    public override TextControlLineColumn Screen_To_TextControlLineColumn(Point ptScreen)
    {
      // Client coordinates plus the viewport location give canvas coordinates. For example, screen
      // (150, 230) over a client origin at (100, 200) with viewport location (0, 0) becomes canvas
      // (50, 30).
      Point screenRelativeCurrentViewTopleft = Screen_To_Viewport(ptScreen);
      Point canvasLocation = screenRelativeCurrentViewTopleft + GetViewportLocation();
      return Canvas_To_TextControlLineColumn(new PointEx(canvasLocation));
    }

    /// <inheritdoc/>
    public override Rect TextControlLineColumn_To_Canvas(TextControlLineColumn posTxt)
    {
      // Each character gets a fixed 8 by 16 rectangle at the top-left point the box reports for
      // its index.
      return new Rect(
        new PointEx(myEditBoxTextControl.EditBox.GetPositionFromCharIndex(TextControlLineColumn_To_DocOffset(posTxt).Offset)),
        new Graphics.Size(new SizeF(8f, 16f)));
    }

    /// <inheritdoc/>
    public override DocumentModel.DocumentCoords TextControlLineColumn_To_DocLineColumn(TextControlLineColumn posTxt)
    {
      return new DocumentModel.DocumentCoords((Int32<DocLine>)(int)posTxt.Line, (Int32<DocColumn>)(int)posTxt.Column);
    }

    /// <inheritdoc/>
    public override DocOffsetAndVirtual TextControlLineColumn_To_DocOffset(TextControlLineColumn posTxt)
    {
      return DocLineColumn_To_DocOffset(TextControlLineColumn_To_DocLineColumn(posTxt));
    }

    /// <inheritdoc/>
    public override Rectangle TextControlLineColumn_To_Screen(TextControlLineColumn posText)
    {
      // The canvas rectangle is rounded, and its two corners are shifted by the viewport location
      // and then mapped to the screen. The result starts at the first mapped corner, with a size
      // equal to the difference between them. For example, a canvas rectangle at (10, 20) sized
      // 8x16, with viewport (0, 0) and the client at screen (100, 200), gives (110, 220) sized
      // 8x16.
      Rectangle canvasRect = Rectangle.Round(TextControlLineColumn_To_Canvas(posText).ToRectangleF());
      Point ptCanvasBotRight = canvasRect.Location;
      Point ptCanvasTopLeft = canvasRect.Location + canvasRect.Size;
      System.Drawing.Size sizeViewport = GetViewportLocation();
      Point ptViewport1 = ptCanvasBotRight - sizeViewport;
      Point ptViewport2 = ptCanvasTopLeft - sizeViewport;
      Point screenBotRight = Viewport_To_Screen(ptViewport1);
      Point screenTopLeft = Viewport_To_Screen(ptViewport2);
      return new Rectangle(screenBotRight, (System.Drawing.Size)(screenTopLeft - (System.Drawing.Size)screenBotRight));
    }

    /// <inheritdoc/>
    protected override Point Screen_To_Viewport(Point ptScreen)
    {
      // Returns the origin instead of calling into Win32 when the control is disposed or the
      // handle is zero.
      return myEditBoxTextControl.IsDisposed || myEditBoxTextControl.EditBox.Handle == IntPtr.Zero
               ? new Point()
               : JetBrains.Interop.WinApi.User32Dll.Helpers.ScreenToClient(myEditBoxTextControl.EditBox.Handle, ptScreen);
    }

    /// <inheritdoc/>
    protected override Point Viewport_To_Screen(Point ptViewport)
    {
      return myEditBoxTextControl.IsDisposed || myEditBoxTextControl.EditBox.Handle == IntPtr.Zero
               ? new Point()
               : JetBrains.Interop.WinApi.User32Dll.Helpers.ClientToScreen(myEditBoxTextControl.EditBox.Handle, ptViewport);
    }
  }
}
