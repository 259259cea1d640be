/*
 * Wraps a Visual Studio text buffer COM interface in a value type that may hold no object, casting
 * the one raw object to the stream, lines, user-data and connection-point interfaces as each call
 * needs. Most members go through RawNotNull, so calling them on the Null shim throws
 * NullReferenceException. TryGetUndoManager instead returns null for a Null shim, and IsNull,
 * IsNotNull and equality only inspect Raw. Native HRESULTs are checked by
 * HResultsEx.AssertSucceeded, and sizes and counts are rejected when negative before becoming
 * typed line and column values. Marker enumeration first validates the range against GetSize, then
 * walks a native enumerator, releasing COM objects along the way.
 */
namespace JetBrains.VsIntegration.Interop.Shim.TextManager {
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;

  using JetBrains;

  using JetBrains.Annotations;

  using Microsoft.VisualStudio.TextManager.Interop;

  using JetBrains.VsIntegration.Interop.Extension;
  using JetBrains.UI.Interop;
  using JetBrains.Util;
  using JetBrains.Interop.WinApi;
  using Microsoft.VisualStudio.OLE.Interop;

  public struct IVsTextBuffer: IEquatable<IVsTextBuffer>, IVsTextLinesEx {
    /// <summary>
    /// Never assigned, so it keeps the struct default with Raw set to null; it compares equal to
    /// any other shim whose Raw is null.
    /// </summary>
    public static readonly IVsTextBuffer Null;

    [CanBeNull]
    public readonly Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer Raw;

    public IVsTextBuffer([NotNull]Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer raw) {
      if (null == raw)
        throw new ArgumentNullException("raw");
      Raw = raw;
    }

    public bool IsNotNull {
      get { return Raw != null; }
    }

    /// <summary>
    /// Passed on to the native buffer where it supports muting; a buffer that does not keeps raising its events.
    /// </summary>
    public void SetSuppressTextChangedEvent(int isSuppressed) {
      // RawNotNull throws on a Null shim before the type test, so a missing buffer is never
      // silently ignored here.
      var rawEx = RawNotNull as IVsTextLinesEx;
      if (rawEx != null)
        rawEx.SetSuppressTextChangedEvent(isSuppressed);
    }

    public bool IsNull {
      get { return Raw == null; }
    }

    [NotNull]
    public Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer RawNotNull
    {
      get
      {
        if ( Raw == null )
          throw new NullReferenceException( String.Format( "The raw {0} interface is Null.", GetType().Name ) );
        return Raw;
      }
    }

    /// <summary>
    /// A new Guid is generated each time the type is initialized, so data stored under this key is
    /// found only by code running in the same process.
    /// </summary>
    internal static readonly Guid VsUserDataJetDocumentKey = Guid.NewGuid();

    /// <summary>Returns a Jet property that represents the document assigned to the buffer.</summary>
    [NotNull]
    public JetBrains.DataFlow.IProperty<JetBrains.DocumentModel.IDocument> JetDocument
    {
      get
      {
        // The buffer must support IVsUserData or the cast throws InvalidCastException; the lambda
        // passed to GetData builds a new Property named VsUserDataJetDocument.
        return ( ( Microsoft.VisualStudio.TextManager.Interop.IVsUserData ) RawNotNull ).GetData<JetBrains.DataFlow.IProperty<JetBrains.DocumentModel.IDocument>>( VsUserDataJetDocumentKey, ( () => new JetBrains.DataFlow.Property<JetBrains.DocumentModel.IDocument>( "VsUserDataJetDocument" ) ) );
      }
    }

    public static bool operator==( IVsTextBuffer left, IVsTextBuffer right ) {
      // Delegates to Equals, so two Null shims are equal and two shims over the same COM object
      // are equal.
      return left.Equals( right );
    }

    public static bool operator!=( IVsTextBuffer left, IVsTextBuffer right ) {
      return ! left.Equals( right );
    }

    public void AssertNotNull() {
      if ( Raw == null )
        throw new NullReferenceException( String.Format( "The raw {0} interface is Null.", GetType().Name ) );
    }

    /// <summary>Creates a text stream marker </summary>
    /// <param name="iMarkerType">
    /// The type of marker.
    /// </param>
    /// <param name="iPos">
    /// The start position in buffer at which to create the new marker.
    /// </param>
    /// <param name="iLength">
    /// The length of area in characters that the marker encompasses.
    /// </param>
    /// <param name="pClient">
    /// The IVsTextMarkerClient object responsible for drawing and execution. 
    /// May be null.
    /// </param>
    [NotNull]
    public Microsoft.VisualStudio.TextManager.Interop.IVsTextStreamMarker CreateStreamMarker( MARKERTYPE iMarkerType, int iPos, int iLength, [CanBeNull]Microsoft.VisualStudio.TextManager.Interop.IVsTextMarkerClient pClient ) {
      // Throws ArgumentOutOfRangeException before any native call when the span lies outside the
      // current buffer size.
      AssertStreamMarkerParamsValid( iPos, iLength, iMarkerType, ENUMMARKERFLAGS.EM_DEFAULT );
      // The native call hands back the created marker through a one-element out array, and element
      // zero is returned.
      var ppMarker = new Microsoft.VisualStudio.TextManager.Interop.IVsTextStreamMarker [ 1 ];
      HResultsEx.AssertSucceeded( ( ( Microsoft.VisualStudio.TextManager.Interop.IVsTextStream ) RawNotNull ).CreateStreamMarker( ( int ) iMarkerType, iPos, iLength, pClient, ppMarker ) );
      return ppMarker [ 0 ];
    }

    [NotNull]
    public int EnumMarkers_Count( int iPos, int iLen, MARKERTYPE iMarkerType, ENUMMARKERFLAGS dwFlags ) {
      Microsoft.VisualStudio.TextManager.Interop.IVsEnumStreamMarkers en;
      int enumitems;
      // Validation, native enumeration and the count all come from EnumMarkersCore; only the count
      // is kept, and the enumerator is released at once.
      EnumMarkersCore( iPos, iLen, iMarkerType, dwFlags, out en, out enumitems );
      if ( Marshal.IsComObject( en ) )
        Marshal.ReleaseComObject( en );
      return enumitems;
    }

    [NotNull]
    public IEnumerable<Microsoft.VisualStudio.TextManager.Interop.IVsTextStreamMarker> EnumMarkers_Enumerable( int iPos, int iLen, MARKERTYPE iMarkerType, ENUMMARKERFLAGS dwFlags ) {
      Microsoft.VisualStudio.TextManager.Interop.IVsEnumStreamMarkers en;
      int enumitems;
      // The enumerator obtained here serves only to validate arguments eagerly and is released
      // straight away.
      EnumMarkersCore( iPos, iLen, iMarkerType, dwFlags, out en, out enumitems );
      if ( Marshal.IsComObject( en ) )
        Marshal.ReleaseComObject( en );
      // Validation and the native enumeration run eagerly in this method, so bad arguments throw
      // at the call and not on first MoveNext. Each pass then takes its own native enumeration.
      return EnumMarkers_Enumerable_PerPass( iPos, iLen, iMarkerType, dwFlags );
    }

    private IEnumerable<Microsoft.VisualStudio.TextManager.Interop.IVsTextStreamMarker> EnumMarkers_Enumerable_PerPass( int iPos, int iLen, MARKERTYPE iMarkerType, ENUMMARKERFLAGS dwFlags ) {
      Microsoft.VisualStudio.TextManager.Interop.IVsEnumStreamMarkers en;
      int enumitems;
      // Runs when the caller starts iterating, so every pass re-validates against the buffer size
      // at that moment and gets a fresh native enumerator.
      EnumMarkersCore( iPos, iLen, iMarkerType, dwFlags, out en, out enumitems );
      foreach ( var marker in EnumMarkers_Enumerable_Coroutine( en, enumitems, iPos, iLen, iMarkerType, dwFlags ) )
        yield return marker;
    }

    [NotNull]
    private static IEnumerable<Microsoft.VisualStudio.TextManager.Interop.IVsTextStreamMarker> EnumMarkers_Enumerable_Coroutine( Microsoft.VisualStudio.TextManager.Interop.IVsEnumStreamMarkers en, int enumitems, int iPos, int iLen, MARKERTYPE iMarkerType, ENUMMARKERFLAGS dwFlags ) {
      Microsoft.VisualStudio.TextManager.Interop.IVsTextStreamMarker marker = null;
      HResults unexpected_hr = 0;
      try {        
        // Stops after enumitems markers or at the first Next result other than S_OK, whichever
        // comes first; with enumitems of 0 Next is never called and unexpected_hr stays 0, which
        // is S_OK.
        for ( int i = 0; i < enumitems && ( unexpected_hr = ( HResults )en.Next( out marker ) ) == HResults.S_OK; i++ ) {
          if ( null == marker )
            throw new NullReferenceException( "Failed to yield a marker from the enumeration." );
          // Control returns here only when the consumer asks for the next item, so the marker's
          // COM reference is dropped only after it has been handed out.
          yield return marker;
          if ( Marshal.IsComObject( en ) )
            Marshal.ReleaseComObject( marker );
        }
        // Receives the last Next result, so a native failure that cut the loop short is reported
        // once the loop has ended.
        HResultHelpers.Assert( unexpected_hr );        
      } finally {
        // Because this is an iterator's finally block, it also runs when a consumer disposes the
        // enumeration early, so the enumerator is released either way.
        if ( Marshal.IsComObject( en ) )
          Marshal.ReleaseComObject( en );
      }
    }

    [NotNull]
    public Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer GetConnectionPointContainerVs() {
      // A direct cast that throws InvalidCastException if the buffer does not implement
      // IConnectionPointContainer.
      return ( Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer ) RawNotNull;
    }

    public JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocColumn> GetLengthOfLine( JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocLine> iLine ) {
      int lineLength;
      HResultsEx.AssertSucceeded( RawNotNull.GetLengthOfLine( ( int ) iLine, out lineLength ) );
      // Rejects negative lengths so the typed column value is always 0 or more.
      if ( lineLength < 0 ) {
        var ex = new InvalidOperationException( string.Format( "The line length is expected to be nonnegative." ) );
        throw ex;
      }
      return ( JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocColumn> ) lineLength;
    }

    public JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocLine> GetLineCount() {
      int lineCount;
      HResultsEx.AssertSucceeded( RawNotNull.GetLineCount( out lineCount ) );
      if ( lineCount < 0 ) {
        var ex = new InvalidOperationException( string.Format( "The line count is expected to be nonnegative." ) );
        throw ex;
      }
      return ( JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocLine> ) lineCount;
    }

    public JetBrains.DocumentModel.DocumentCoords GetLineIndexOfPosition( int iPosition ) {
      int dummyLine;
      int dummyColumn;
      // Converts a character offset in the buffer to a zero-based line and column pair.
      HResultsEx.AssertSucceeded( RawNotNull.GetLineIndexOfPosition( iPosition, out dummyLine, out dummyColumn ) );
      return new JetBrains.DocumentModel.DocumentCoords( ( JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocLine> ) dummyLine, ( JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocColumn> ) dummyColumn );
    }

    [NotNull]
    public string GetLineText( JetBrains.DocumentModel.DocumentCoords start, JetBrains.DocumentModel.DocumentCoords end ) {
      string text;
      // Uses the IVsTextLines view of the same buffer; start and end are passed as line and column
      // pairs.
      HResultsEx.AssertSucceeded( ( ( Microsoft.VisualStudio.TextManager.Interop.IVsTextLines ) RawNotNull ).GetLineText( ( int ) start.Line, ( int ) start.Column, ( int ) end.Line, ( int ) end.Column, out text ) );
      return text;
    }

    public int GetPositionOfLine( JetBrains.Util.dataStructures.TypedIntrinsics.Int32<JetBrains.DocumentModel.DocLine> iLine ) {
      int position;
      HResultsEx.AssertSucceeded( RawNotNull.GetPositionOfLine( ( int ) iLine, out position ) );
      return position;
    }

    public int GetPositionOfLineIndex( JetBrains.DocumentModel.DocumentCoords lineindex) {
      int position;
      HResultsEx.AssertSucceeded( RawNotNull.GetPositionOfLineIndex( ( int ) lineindex.Line, ( int ) lineindex.Column, out position ) );
      return position;
    }

    public int GetSize() {
      int iSize;
      HResultsEx.AssertSucceeded( RawNotNull.GetSize( out iSize ) );
      if ( iSize < 0 ) {
        var ex = new InvalidOperationException( string.Format( "The buffer length is expected to be nonnegative." ) );
        throw ex;
      }
      return iSize;
    }

    public JetBrains.VsIntegration.Interop.Declarations.TextManager.BUFFERSTATEFLAGS GetStateFlags() {
      uint pdwReadOnlyFlags;
      HResultsEx.AssertSucceeded( RawNotNull.GetStateFlags( out pdwReadOnlyFlags ) );
      return ( JetBrains.VsIntegration.Interop.Declarations.TextManager.BUFFERSTATEFLAGS ) pdwReadOnlyFlags;
    }

    [NotNull]
    public string GetStream( JetBrains.Util.TextRange range ) {
      // Only the start offset is checked here; the native call reports an end beyond the buffer
      // through its HRESULT.
      if ( range.StartOffset < 0 )
        throw new ArgumentOutOfRangeException( "range", range, "Range must be nonnegative." );
      // The buffer holds one char beyond the range, but only the first range.Length chars become
      // the returned string.
      var buf = new char [ range.Length + 1 ];
      unsafe {
        // Pins the array so the native side can write through a raw pointer without the garbage
        // collector moving it.
        fixed ( char *bp = &buf [ 0 ] ) {
          HResultsEx.AssertSucceeded( ( ( Microsoft.VisualStudio.TextManager.Interop.IVsTextStream ) RawNotNull ).GetStream( range.StartOffset, range.Length, ( IntPtr ) bp ), "Failed to get the stream text." );
        }
      }
      return new String( buf, 0, range.Length );
    }

    public IOleUndoManager TryGetUndoManager() {
      // Reads Raw directly, so a Null shim yields null here instead of an exception.
      var raw = Raw;
      if ( null == raw )
        return null;
      IOleUndoManager mgr;
      HResultsEx.AssertSucceeded( raw.GetUndoManager( out mgr ) );
      return mgr;
    }

    public TValue GetUserData<TValue>( Guid data ) {
      return ( ( Microsoft.VisualStudio.TextManager.Interop.IVsUserData ) RawNotNull ).GetData<TValue>( data );
    }

    public void InitializeContent( string pszText ) {
      // A null pszText throws NullReferenceException at Length before the native call runs.
      HResultsEx.AssertSucceeded( RawNotNull.InitializeContent( pszText, pszText.Length ) );
    }

    /// <summary>
    /// Checks the four interfaces the members above cast to: IVsTextStream for markers and stream
    /// text, IVsTextLines for line text, IConnectionPointContainer, and IVsUserData for user data
    /// and JetDocument.
    /// </summary>
    public bool IsImplementingAllTextBufferInterfaces() {
      if ( !( RawNotNull is Microsoft.VisualStudio.TextManager.Interop.IVsTextStream ) )
        return false;
      if ( !( RawNotNull is Microsoft.VisualStudio.TextManager.Interop.IVsTextLines ) )
        return false;
      if ( ! ( RawNotNull is Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer ) )
        return false;
      if ( ! ( RawNotNull is Microsoft.VisualStudio.TextManager.Interop.IVsUserData ) )
        return false;
      return true;
    }
    
    public void Reload( bool fUndoable ) {
      // The flag reaches the native Reload as an int produced by ToInt.
      HResultsEx.AssertSucceeded( RawNotNull.Reload( fUndoable.ToInt() ) );
    }

    public unsafe int ReplaceStreamEx( REPLACE_TEXT_FLAGS dwFlags, int iPos, int iOldLen, [NotNull]string pszText, int iNewLen ) {
      if ( null == pszText )
        throw new ArgumentNullException( "pszText" );

      var stream = ( Microsoft.VisualStudio.TextManager.Interop.IVsTextStream ) RawNotNull;
      int prelen;
      // The size before the edit is the baseline for the length check after the edit.
      HResultsEx.AssertSucceeded( stream.GetSize( out prelen ) );
      
      int iDelta;
      // Pins the managed string so its characters can be passed to the native call as a pointer.
      fixed ( char* p = pszText ) {
        HResultsEx.AssertSucceeded( stream.ReplaceStreamEx( ( uint ) dwFlags, iPos, iOldLen, ( IntPtr ) p, iNewLen, out iDelta ) );
      }

      // Example: a size of 100 before the edit, replacing 5 chars with 3, should leave 98.
      var precondpostlen = prelen - iOldLen + iNewLen;
      int postlen;
      HResultsEx.AssertSucceeded( stream.GetSize( out postlen ) );
      
      // On a size mismatch, an unchanged size means nothing was applied and the method throws.
      // Otherwise, when text was inserted, the method reads back iNewLen chars at iPos and throws
      // unless they equal pszText.
      if ( postlen != precondpostlen ) {
        if ( postlen == prelen )
          throw new InvalidOperationException( "ReplaceStreamEx has not changed the stream." );
        if ( iNewLen > 0 ) {
          var text = GetStream( TextRange.FromLength( iPos, iNewLen ) );
          if ( pszText != text )
            throw new InvalidOperationException( "ReplaceStreamEx has modified the stream but the stream does not contain inserted text." );
        }
      }
      return iDelta;
    }

    public void SetStateFlags( JetBrains.VsIntegration.Interop.Declarations.TextManager.BUFFERSTATEFLAGS dwReadOnlyFlags ) {
      HResultsEx.AssertSucceeded( RawNotNull.SetStateFlags( ( uint ) dwReadOnlyFlags ) );
    }

    public void SetUserData<TValue>( Guid data, TValue value ) {
      var userData = ( ( Microsoft.VisualStudio.TextManager.Interop.IVsUserData ) RawNotNull );
      // SetData takes the key by ref, so the parameter is copied into a local first.
      var key = data;
      userData.SetData( ref key, value );
    }

    /// <summary>
    /// Example: with a buffer size of 10, iPos 8 and iLen 2 pass, while iLen 3 ends at 11 and
    /// throws for iLen.
    /// </summary>
    private void AssertStreamMarkerParamsValid( int iPos, int iLen, MARKERTYPE iMarkerType, ENUMMARKERFLAGS dwFlags ) {
      if ( iPos < 0 )
        throw new ArgumentOutOfRangeException( "iPos", iPos, "Position must be nonnegative." );
      if ( iLen < 0 )
        throw new ArgumentOutOfRangeException( "iLen", iLen, "Length must be nonnegative." );
      // GetSize is queried on every call, so the check always uses the buffer's current length.
      int bufferlength = GetSize();
      if ( iPos > bufferlength )
        throw new ArgumentOutOfRangeException( "iPos", iPos, "Position must not fall beyond the end of the VS buffer." );
      if ( iPos + iLen > bufferlength )
        throw new ArgumentOutOfRangeException( "iLen", iLen, "Position plus length must not fall beyond the end of the VS buffer." );
    }

    private void EnumMarkersCore( int iPos, int iLen, MARKERTYPE iMarkerType, ENUMMARKERFLAGS dwFlags, out Microsoft.VisualStudio.TextManager.Interop.IVsEnumStreamMarkers en, out int enumitems ) {
      AssertStreamMarkerParamsValid( iPos, iLen, iMarkerType, dwFlags );
      // The caller owns the returned enumerator and must release it; every caller in this type
      // does so, either at once or in the coroutine's finally block.
      HResultsEx.AssertSucceeded( ( ( Microsoft.VisualStudio.TextManager.Interop.IVsTextStream ) RawNotNull ).EnumMarkers( iPos, iLen, ( int ) iMarkerType, ( uint ) dwFlags, out en ), "Failed to get the enumeration." );
      HResultsEx.AssertSucceeded( en.GetCount( out enumitems ), "Failed to get the number of enum items." );
    }

    public bool TryGetUserData<TValue>( Guid data, Action<TValue> FWithData ) {
      return ( ( Microsoft.VisualStudio.TextManager.Interop.IVsUserData ) RawNotNull ).TryGetData<TValue>( data, FWithData );
    }

    public TValue TryGetUserData<TValue>( Guid data ) {
      return ( ( Microsoft.VisualStudio.TextManager.Interop.IVsUserData ) RawNotNull ).TryGetData<TValue>( data );
    }

    #region System.Object overrides
    
    public override bool Equals(object obj) {
      if (ReferenceEquals(null, obj)) return false;
      // Also rejects boxed values of other types, including the raw COM interface itself.
      if (!(obj is IVsTextBuffer)) return false;
      return Equals((IVsTextBuffer) obj);
    }

    public override int GetHashCode() {
      // Hashes the wrapped object, with 0 for a Null shim, which matches Equals comparing Raw.
      return Raw != null ? Raw.GetHashCode() : 0;
    }

    #endregion

    #region System.IEquatable<IVsTextBuffer> members

    public bool Equals(IVsTextBuffer other) {
      // object.Equals treats two null Raw values as equal and otherwise defers to the raw object's
      // own Equals.
      return object.Equals(other.Raw, Raw);
    }

    #endregion
  }
}
