using System;

namespace JetBrains.VsIntegration.Interop.Shim.TextManager
{
  using Microsoft.VisualStudio.TextManager.Interop;
  using JetBrains.Annotations;
  using JetBrains.Interop.WinApi;
  using JetBrains.TextControl;
  using JetBrains.UI.Interop;
  using JetBrains.Util.dataStructures.TypedIntrinsics;

  /// <summary>A shim implementation of <see cref="IVsTextLayer"/>.</summary>
  public struct IVsTextLayer
  {
    /// <summary>Represents the transition state where the shim refers to no object.</summary>
    public static IVsTextLayer Null = new IVsTextLayer();

    /// <summary>Gets wrapped interface. May be <c>Null</c>.</summary>
    [CanBeNull]
    public readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextLayer Raw;

    /// <summary>Creates a shim around the given interface.</summary>
    public IVsTextLayer( [NotNull] Microsoft.VisualStudio.TextManager.Interop.IVsTextLayer raw )
    {
      if( raw == null )
        throw new ArgumentNullException( "raw" );

      this.Raw = raw;
    }

    /// <summary>Gets <c>true</c> if wrapped object exists.</summary>
    public bool IsNotNull
    {
      get
      { return ( this.Raw != null ); }
    }

    /// <summary>Gets <c>true</c> if wrapped object does not exist.</summary>
    public bool IsNull
    {
      get
      { return ( this.Raw == null ); }
    }

    /// <summary>Gets wrapped interface. Never <c>Null</c>.</summary>
    /// <exception cref="NullReferenceException"> Raw interface is Null</exception>
    [NotNull]
    public Microsoft.VisualStudio.TextManager.Interop.IVsTextLayer RawNotNull
    {
      get
      {
        if( this.Raw == null ) {
          throw new NullReferenceException( String.Format( "The raw {0} interface is Null.", this.GetType().Name ) );
        }

        return this.Raw;
      }
    }

    /// <summary>Asserts that the shim contains a non-<c>null</c> raw instance.</summary>
    /// <exception cref="NullReferenceException">The shim contains <c>null</c> raw.</exception>
    public void AssertNotNull()
    {
      if( this.Raw == null ) {
        throw new NullReferenceException( String.Format( "The raw {0} interface is Null.", this.GetType().Name ) );
      }
    }

    /// <summary>Maps a position in base buffer coordinates to the text coordinates. Uses the text mapping space
    ///          of the text layer.</summary>
    /// <param name="posDoc">Position in the base buffer coordinates.</param>
    /// <returns>A value of <c>TextControlLineColumn</c>; <c>null</c> if the
    ///          method has failed.</returns>
    /// <seealso cref="M:Microsoft.VisualStudio.TextManager.Interop.IVsTextLayer.BaseLineIndexToLocal(System.Int32,System.Int32,System.Int32@,System.Int32@)"/>
    public TextControlLineColumn? BaseLineIndexToLocal( JetBrains.DocumentModel.DocumentCoords posDoc )
    {
      int line;
      int column;
      // A failed mapping is returned as null, not thrown, for example for a position the layer
      // does not map.
      if( HResultHelpers.FAILED( RawNotNull.BaseLineIndexToLocal( ( int ) posDoc.Line, ( int ) posDoc.Column, out line, out column ) ) ) {
        return null;
      }

      return new TextControlLineColumn( ( Int32<TextControlLine> ) line, ( Int32<TextControlColumn> ) column );
    }

    /// <summary>Returns the length of the specified line.</summary>
    /// <param name="line">
    ///   The index of the line in question.
    /// </param>
    /// <returns>
    ///   The length of the line.
    /// </returns>
    /// <exception cref="ExternalException">
    ///   Visual Studio API has failed.
    /// </exception>
    public Int32<TextControlColumn> GetLengthOfLine( Int32<TextControlLine> line )
    {
      int lineLength;
      // The length is returned without a sign check, unlike the buffer shim.
      HResultsEx.AssertSucceeded( RawNotNull.GetLengthOfLine( ( int ) line, out lineLength ) );
      return ( Int32<TextControlColumn> ) lineLength;
    }

    /// <summary>Returns the number of lines in the <c>ITextView</c>.</summary>
    /// <returns>
    ///   An <c>ITextView</c> line count value.
    /// </returns>
    /// <exception cref="ExternalException">
    ///   Visual Studio API has failed.
    /// </exception>
    public Int32<TextControlLine> GetLineCount()
    {
      int lineCount;
      HResultsEx.AssertSucceeded( RawNotNull.GetLineCount( out lineCount ) );
      // No sign check is made here either, so a negative count passes through the cast as is.
      return ( Int32<TextControlLine> ) lineCount;
    }

    /// <summary>Returns the text of the specified subset of the <c>ITextView</c>.</summary>
    /// <param name="range">The <c>ITextView</c> range to retrieve.</param>
    /// <returns>
    ///   An <c>ITextView</c> text value in the specified range.
    /// </returns>
    public string GetLineText( JetBrains.VsIntegration.TextControl.TextControlLineColumnRange range )
    {
      string text;

      // The range is passed through unchecked, so bad bounds are left for the native call to
      // reject.
      HResultsEx.AssertSucceeded(
        this.RawNotNull.GetLineText(
        ( int ) range.Start.Line,
        ( int ) range.Start.Column,
        ( int ) range.End.Line,
        ( int ) range.End.Column,
        out text ) );

      return text;
    }

    /// <summary>Maps a position in the text coordinates of the text layer to the base buffer coordinates.</summary>
    /// <param name="posTxt">Position in the text mapping space.</param>
    /// <returns>A value of <c>DocumentCoords</c>; <c>null</c> if the
    ///          method has failed.</returns>
    /// <seealso cref="M:Microsoft.VisualStudio.TextManager.Interop.IVsTextLayer.LocalLineIndexToBase(System.Int32,System.Int32,System.Int32@,System.Int32@)"/>
    public JetBrains.DocumentModel.DocumentCoords? LocalLineIndexToBase( TextControlLineColumn posTxt )
    {
      int line;
      int column;
      // As in the reverse mapping, a failure returns null so callers can tell positions that do
      // not map from real errors.
      if( HResultHelpers.FAILED( RawNotNull.LocalLineIndexToBase( ( int ) posTxt.Line, ( int ) posTxt.Column, out line, out column ) ) ) {
        return null;
      }

      return new JetBrains.DocumentModel.DocumentCoords( ( Int32<JetBrains.DocumentModel.DocLine> ) line, ( Int32<JetBrains.DocumentModel.DocColumn> ) column );
    }
  }
}
