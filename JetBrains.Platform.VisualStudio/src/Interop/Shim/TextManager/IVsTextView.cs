/*
 * Wraps a possibly absent Visual Studio text view COM interface in a value type whose default and
 * Null instances hold no interface. Nearly every operation goes through RawNotNull and checks the
 * returned HRESULT with AssertSucceeded. Document line and column values are converted to plain
 * ints for the COM calls. Coordinate mapping goes through the topmost text layer when the view is
 * layered. Some calls clamp or validate line numbers against the current buffer's line count
 * first.
 */
#region
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl;
using JetBrains.TextControl.Graphics;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using POINT = Microsoft.VisualStudio.OLE.Interop.POINT;
#endregion

namespace JetBrains.VsIntegration.Interop.Shim.TextManager
{

public struct IVsTextView : IEquatable<IVsTextView>
{
  public static readonly IVsTextView Null;

  /// <summary>
  /// Null only for Null or default instances, because the constructor rejects null.
  /// </summary>
  [CanBeNull]
  public readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextView Raw;

  public IVsTextView([NotNull] Microsoft.VisualStudio.TextManager.Interop.IVsTextView raw)
  {
    if (raw == null) throw new ArgumentNullException("raw");
    Raw = raw;
  }

  public bool IsNotNull { get { return Raw != null; } }

  public bool IsNull { get { return Raw == null; } }

  [NotNull]
  public Microsoft.VisualStudio.TextManager.Interop.IVsTextView RawNotNull
  {
    // Each wrapped COM call goes through this, so using a Null view fails here with a
    // NullReferenceException instead of inside the COM call.
    get { if (Raw == null) throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name)); return Raw; }
  }

  #region Operators

  /// <summary>
  /// Equality compares the wrapped interfaces with object.Equals, so two Null views are equal.
  /// </summary>
  public static bool operator ==(IVsTextView left, IVsTextView right) { return left.Equals(right); }
  public static bool operator !=(IVsTextView left, IVsTextView right) { return !left.Equals(right); }

  #endregion
  #region IVsTextView methods

  public void AddCommandFilter([NotNull] Lifetime lifetime, [NotNull] IOleCommandTarget filter, [NotNull] out IOleCommandTarget callnext)
  {
    if (lifetime == null) throw new ArgumentNullException("lifetime");
    if (filter == null) throw new ArgumentNullException("filter");
    var raw = RawNotNull; IOleCommandTarget nextTarget = null;
    // The filter is installed when the bracket opens and removed when the lifetime ends, and
    // nextTarget is written by the opening lambda.
    lifetime.Add(Disposable.CreateBracket_FinalizableSingleThreaded("IOleCommandFilter", () => raw.AddCommandFilter(filter, out nextTarget).AssertSucceeded(), () => raw.RemoveCommandFilter(filter).AssertSucceeded(), null));
    // If no next target was produced by the time the bracket is added, the method throws rather
    // than handing callers a null target to forward commands to.
    if (nextTarget == null) throw new InvalidOperationException("Failed to yield the next command target.");
    callnext = nextTarget;
  }

  public void AssertNotNull()
  {
    if (Raw == null) throw new NullReferenceException(string.Format("The raw {0} interface is Null.", GetType().Name));
  }

  public TextControlLineColumn? BaseLineIndexToLocal(DocumentCoords posDoc)
  {
    var layer = GetTopmostLayer();
    return layer.IsNull ? new TextControlLineColumn((Int32<TextControlLine>) (int) posDoc.Line, (Int32<TextControlColumn>) (int) posDoc.Column) : layer.BaseLineIndexToLocal(posDoc);
  }

  public void CenterColumns(DocumentCoords posDoc, Int32<DocColumn> iColCount)
  {
    if (posDoc.Line < Int32<DocLine>.O || posDoc.Column < Int32<DocColumn>.O) throw new ArgumentOutOfRangeException("posDoc", posDoc, "The document coordinates must be nonnegative.");
    if (iColCount < Int32<DocColumn>.O) throw new ArgumentOutOfRangeException("iColCount", iColCount, "The columns count must be nonnegative.");
    if (posDoc.Line >= GetBuffer().GetLineCount()) posDoc = new DocumentCoords(GetBuffer().GetLineCount().Minus1(), posDoc.Column);
    RawNotNull.CenterColumns((int) posDoc.Line, (int) posDoc.Column, (int) iColCount).AssertSucceeded("CenterColumns call FAIL.");
  }

  public void CenterLines(Int32<DocLine> iTopLine, Int32<DocLine> iCount)
  {
    if (iTopLine < Int32<DocLine>.O) throw new ArgumentOutOfRangeException("iTopLine", iTopLine, "The line number must be nonnegative.");
    if (iCount < Int32<DocLine>.O) throw new ArgumentOutOfRangeException("iCount", iCount, "The lines count must be nonnegative.");
    if (iTopLine >= GetBuffer().GetLineCount()) iTopLine = GetBuffer().GetLineCount().Minus1();
    RawNotNull.CenterLines((int) iTopLine, (int) iCount).AssertSucceeded("CenterLines call FAIL.");
  }

  public void ClearSelection(bool fMoveToAnchor) { RawNotNull.ClearSelection(fMoveToAnchor ? 1 : 0).AssertSucceeded(); }

  public void EnsureSpanVisible(DocLineColumnRange range)
  {
    // The range is passed as is, with no check against the buffer.
    RawNotNull.EnsureSpanVisible(new TextSpan
    {
      iStartLine = (int) range.Start.Line,
      iStartIndex = (int) range.Start.Column,
      iEndLine = (int) range.End.Line,
      iEndIndex = (int) range.End.Column
    }).AssertSucceeded();
  }

  public IVsTextBuffer GetBuffer()
  {
    // The buffer is wrapped without a null check here; IsDetachedFromBuffer queries the raw buffer
    // when null must be detected.
    IVsTextLines buffer; RawNotNull.GetBuffer(out buffer).AssertSucceeded(); return new IVsTextBuffer(buffer);
  }

  public DocumentCoords GetCaretPos()
  {
    try
    {
      int line, col;
      RawNotNull.GetCaretPos(out line, out col).AssertSucceeded();
      return new DocumentCoords((Int32<DocLine>) line, (Int32<DocColumn>) col);
    }
    catch (ArgumentException e)
    {
      Logger.LogExceptionSilently(e);
      return default(DocumentCoords);
    }
  }

  [NotNull]
  public IConnectionPointContainer GetConnectionpointContainerVs() { return (IConnectionPointContainer) RawNotNull; }

  [Pure]
  public Height GetLineHeight()
  {
    int iReturn; RawNotNull.GetLineHeight(out iReturn).AssertSucceeded();
    return new Height(iReturn);
  }

  [NotNull]
  public IOleCommandTarget GetOleCommandTarget() { return (IOleCommandTarget) RawNotNull; }

  public unsafe Point GetPointOfLineColumn(DocumentCoords position)
  {
    POINT[] points = new POINT[1];
    RawNotNull.GetPointOfLineColumn((int) position.Line, (int) position.Column, points).AssertSucceeded();
    // The OLE POINT's bytes are reread as the WinApi POINT, which has an explicit conversion to
    // System.Drawing.Point; this relies on both structs sharing the same layout.
    POINT p = points[0]; return (System.Drawing.Point) (*(JetBrains.Interop.WinApi.POINT*) &p);
  }

  public void GetScrollInfo(ScrollBarAxis iBar, out int piMinUnit, out int piMaxUnit, out int piVisibleUnits, out int piFirstVisibleUnit)
  { RawNotNull.GetScrollInfo((int) iBar, out piMinUnit, out piMaxUnit, out piVisibleUnits, out piFirstVisibleUnit).AssertSucceeded(); }

  public DocLineColumnRange GetSelection()
  {
    int startLine, startCol, endLine, endCol;
    RawNotNull.GetSelection(out startLine, out startCol, out endLine, out endCol).AssertSucceeded();
    return new DocLineColumnRange(new DocumentCoords((Int32<DocLine>) startLine, (Int32<DocColumn>) startCol), new DocumentCoords((Int32<DocLine>) endLine, (Int32<DocColumn>) endCol));
  }

  public IVsTextLayer GetTopmostLayer()
  {
    IVsLayeredTextView tv = RawNotNull as IVsLayeredTextView;
    // A view that is not layered has no layers, so callers get IVsTextLayer.Null and fall back to
    // identity mapping.
    if (tv == null) return IVsTextLayer.Null;
    Microsoft.VisualStudio.TextManager.Interop.IVsTextLayer layer;
    tv.GetTopmostLayer(out layer).AssertSucceeded("Could not get the topmost layer of a layered view.");
    // A layered view must yield a layer; null here is treated as an error rather than as "no
    // layers".
    if (layer == null) throw new InvalidOperationException(string.Format("Null has been returned from a call to GetTopmostLayer."));
    return new IVsTextLayer(layer);
  }

  [Pure]
  public IntPtr GetWindowHandle()
  {
    try { return RawNotNull.GetWindowHandle(); }
    catch (Exception e) { Logger.LogException(e); return IntPtr.Zero; }
  }

  [Pure]
  public bool IsCompletorWindowActive()
  {
    try
    {
      IVsTextViewEx vi = RawNotNull as IVsTextViewEx; if (vi == null) return false;
      var result = (HResults) vi.IsCompletorWindowActive();
      result.Assert("Failed to query whether the VS completor window is active.");
      // Only S_OK means active; any other code that passes the assertion, such as S_FALSE, gives
      // false, and any exception is logged and gives false.
      return result == HResults.S_OK;
    }
    catch (Exception e) { Logger.LogException(e); return false; }
  }

  public bool IsDetachedFromBuffer()
  {
    IVsTextLines buffer;
    RawNotNull.GetBuffer(out buffer).AssertSucceeded();
    return buffer == null;
  }

  public DocumentCoords? LocalLineIndexToBase(TextControlLineColumn posTxt)
  {
    var layer = GetTopmostLayer();
    return layer.IsNull ? new DocumentCoords((Int32<DocLine>) (int) posTxt.Line, (Int32<DocColumn>) (int) posTxt.Column) : layer.LocalLineIndexToBase(posTxt);
  }

  public void ReplaceTextOnLine(DocumentCoords position, int iCharsToReplace, string pszNewText)
  {
    // The text length is taken from pszNewText, so the text must not be null.
    RawNotNull.ReplaceTextOnLine((int) position.Line, (int) position.Column, iCharsToReplace, pszNewText, pszNewText.Length).AssertSucceeded();
  }

  public void SendExplicitFocus() { RawNotNull.SendExplicitFocus().AssertSucceeded(); }

  /// <summary>
  /// The wrapped buffer must also implement IVsTextLines, or the cast throws.
  /// </summary>
  public void SetBuffer(IVsTextBuffer buffer) { RawNotNull.SetBuffer((IVsTextLines) buffer.RawNotNull).AssertSucceeded(); }

  public void SetCaretPos(DocumentCoords position) { RawNotNull.SetCaretPos((int) position.Line, (int) position.Column).AssertSucceeded(); }

  public void SetScrollPosition(ScrollBarAxis iBar, int iFirstVisibleUnit) { RawNotNull.SetScrollPosition((int) iBar, iFirstVisibleUnit).AssertSucceeded(); }

  public void SetSelection(DocLineColumnRange range)
  {
    if (range.Start.Line < Int32<DocLine>.O || range.Start.Column < Int32<DocColumn>.O || range.End.Line < Int32<DocLine>.O || range.End.Column < Int32<DocColumn>.O) throw new ArgumentOutOfRangeException("range", range, "The line and column numbers must be nonnegative.");
    var lineCount = GetBuffer().GetLineCount();
    if (range.Start.Line >= lineCount || range.End.Line >= lineCount) throw new ArgumentOutOfRangeException("range", range, "The line numbers must be below the number of lines.");
    RawNotNull.SetSelection((int) range.Start.Line, (int) range.Start.Column, (int) range.End.Line, (int) range.End.Column).AssertSucceeded("Could not set VS selection.");
  }

  /// <summary>
  /// Unlike the other calls, the HRESULT here is ignored.
  /// </summary>
  public void UpdateCompletionStatus([CanBeNull] IVsCompletionSet pCompSet, uint dwFlags) { RawNotNull.UpdateCompletionStatus(pCompSet, dwFlags); }

#endregion
#region Auxiliary operations

  public override bool Equals(object obj)
  {
    if (ReferenceEquals(null, obj)) return false;
    return obj is IVsTextView && Equals((IVsTextView) obj);
  }

  /// <summary>
  /// Null views hash to 0, matching their mutual equality.
  /// </summary>
  public override int GetHashCode() { return Raw != null ? Raw.GetHashCode() : 0; }

  public bool Equals(IVsTextView other) { return Equals(other.Raw, Raw); }

  #endregion

  /// <summary>
  /// The numeric values are passed directly as the scroll bar index to the COM scroll calls.
  /// </summary>
  public enum ScrollBarAxis
  {
    Horizontal = 0,
    Vertical = 1
  }
}

}
