/*
 * Gives Visual Studio documents highlighters drawn by VS text stream markers, so the editor paints
 * and tracks them natively. The manager builds a VsDocumentMarkupWhidbey only for
 * VsDocumentWhidbey documents. Each VsHighlighter keeps its position either in a live COM stream
 * marker or, while detached, in a document range marker. ToggleMarkerState moves it between those
 * two states when it is built and whenever the document switches implementation. The markup keeps
 * three collections that AddHighlighter, RemoveHighlighter and the Marker setter keep in step, and
 * it reports each add, remove or modification through Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Markup;
using JetBrains.TextControl.Markup.Impl;
using JetBrains.Threading;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Markup;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;

namespace JetBrains.VsIntegration.Whidbey.Markup
{
  [ShellComponent]
  internal class VsDocumentMarkupManagerWhidbey : DocumentMarkupManagerBase
  {
    [NotNull] private readonly VsHighlightingHelperWhidbey myVsHighlightingHelper;
    [NotNull] private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;

    public VsDocumentMarkupManagerWhidbey(IShellLocks locks, [NotNull] VsHighlightingHelperWhidbey vsHighlightingHelper, IHighlightingAttributeRegistry highlightingAttributeRegistry)
      : base(locks, highlightingAttributeRegistry)
    {
      myVsHighlightingHelper = vsHighlightingHelper;
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
    }

    /// <summary>
    /// Clears the markup cached in the document's data bag; Dispose calls this after it has removed
    /// the highlighters and unsubscribed.
    /// </summary>
    public static void UnregisterMarkupModel(IDocument document)
    {
      document.PutData(MarkupModelKeyInDocumentBag, null);
    }

    /// <summary>
    /// Only VS-backed documents get the stream-marker markup; any other document gets whatever the
    /// base class creates.
    /// </summary>
    protected override IDocumentMarkup CreateMarkupModel(IDocument document)
    {
      if (document is VsDocumentWhidbey)
        return new VsDocumentMarkupWhidbey((VsDocumentWhidbey) document, Locks, myVsHighlightingHelper, myHighlightingAttributeRegistry);

      return base.CreateMarkupModel(document);
    }
  }

  internal sealed class VsDocumentMarkupWhidbey : IDocumentMarkupImpl, IVsDocumentMarkup
  {
    [NotNull] readonly VsDocumentWhidbey myVsDocument;
    [NotNull] readonly IShellLocks myLocks;
    [NotNull] private readonly VsHighlightingHelperWhidbey myVsHighlightingHelper;
    [NotNull] private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;

    /// <summary>
    /// Maps each attached COM marker back to its highlighter; only the VsHighlighter.Marker setter
    /// writes it, and GetHighlightersOver reads it to turn markers found in the buffer into
    /// highlighters.
    /// </summary>
    [NotNull] private readonly Dictionary<IVsTextStreamMarker, VsHighlighter> myMarkerToHighlighter = new Dictionary<IVsTextStreamMarker, VsHighlighter>();
    /// <summary>
    /// Holds only highlighters with a non-null key; a highlighter with a null key is kept in
    /// myHighlighters alone.
    /// </summary>
    [NotNull] readonly OneToSetMap<Key, IHighlighter> myHighlightersMap = new OneToSetMap<Key, IHighlighter>();
    /// <summary>
    /// Every highlighter added and not yet removed; membership here decides whether
    /// RemoveHighlighter does anything.
    /// </summary>
    [NotNull] readonly HashSet<IHighlighter> myHighlighters = new HashSet<IHighlighter>();

    private static readonly Statistics Statistics = Statistics.Allocate("VS.VSDocumentMarkup");

    public VsDocumentMarkupWhidbey([NotNull] VsDocumentWhidbey document, [NotNull] IShellLocks locks, [NotNull] VsHighlightingHelperWhidbey vsHighlightingHelper, IHighlightingAttributeRegistry highlightingAttributeRegistry)
    {
      myVsDocument = document;
      myLocks = locks;
      myVsHighlightingHelper = vsHighlightingHelper;
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
      // Unsubscribed in Dispose.
      myVsDocument.OnImplementationSwitch += OnVSDocumentImplementationSwitch;
    }

    /// <summary>
    /// After the document swaps its underlying implementation, each highlighter either attaches a
    /// marker to the new stream or falls back to a range marker.
    /// </summary>
    private void OnVSDocumentImplementationSwitch(object sender, EventArgs e)
    {
      foreach (var highlighter in GetHighlightersEnumerable())
      {
        var vsHighlighter = highlighter as VsHighlighter;
        if (vsHighlighter != null)
          vsHighlighter.ToggleMarkerState();
      }
    }

    #region IDocumentMarkup Implementation: Bulk operations with highlighters.

    public IDocument Document
    {
      get { return myVsDocument; }
    }

    public void Dispose()
    {
      // A copy is needed because removal sets Marker to null, and the setter deletes entries from
      // myMarkerToHighlighter while this loop runs; only highlighters that hold a marker are in
      // that dictionary.
      var copyCollection = new List<VsHighlighter>(myMarkerToHighlighter.Values);
      foreach (VsHighlighter highlighter in copyCollection)
        RemoveHighlighter(highlighter);

      myVsDocument.OnImplementationSwitch -= OnVSDocumentImplementationSwitch;
      VsDocumentMarkupManagerWhidbey.UnregisterMarkupModel(myVsDocument);
    }

    public IEnumerable<IHighlighter> GetHighlightersEnumerable()
    {
      myLocks.Dispatcher.AssertAccess();
      // Returns the live set rather than a copy, so adding or removing highlighters while
      // enumerating it would make the HashSet enumerator throw.
      return myHighlighters;
    }

    public IEnumerable<IHighlighter> GetHighlightersEnumerable(Key key)
    {
      myLocks.Dispatcher.AssertAccess();
      return myHighlightersMap[key];
    }

    /// <summary>
    /// Returns nothing when there is no text stream or the range ends past the stream size, and
    /// throws when the range lies outside the document.
    /// </summary>
    public IEnumerable<IHighlighter> GetHighlightersOver(TextRange textRange)
    {
      var vsTextStream = myVsDocument.TryGetVsTextStream();
      if (vsTextStream.IsNull)
        return EmptyList<IHighlighter>.InstanceList;

      if (!myVsDocument.DocumentRange.Contains(textRange))
        throw new ArgumentException("The text range must fall within the document range.");
      if (textRange.EndOffset > vsTextStream.GetSize())
        return EmptyList<IHighlighter>.InstanceList;

      // Probes each offset from one before the start through EndOffset, so markers touching the
      // edges are found; for range 10..20 the probed offsets are 9 through 20, and a start of 0
      // stays 0.
      var start = Math.Max(textRange.StartOffset-1, 0);
      // The query is lazy and runs only when enumerated; markers with no entry in the map, such as
      // read-only ones from MakeReadonly, are dropped, and Distinct removes highlighters found at
      // several offsets.
      return Enumerable.Range(start, textRange.EndOffset - start + 1)
        .SelectMany(offset =>
                    vsTextStream.EnumMarkers_Enumerable(offset, 0, MARKERTYPE.MARKER_READONLY, ENUMMARKERFLAGS.EM_ALLTYPES)
                      .SelectNotNull(marker => myMarkerToHighlighter.TryGetValue(marker)))
        .Distinct();
    }

    /// <summary>
    /// With no stream, nothing is protected; otherwise the first delegate creates a read-only
    /// stream marker over the range and the second, run on dispose, detaches and releases it.
    /// </summary>
    public IDisposable MakeReadonly(TextRange range)
    {
      IVsTextStreamMarker marker = null;
      var vsTextStream = myVsDocument.TryGetVsTextStream();
      if (vsTextStream.IsNull)
        return Disposable.Empty;

      return Disposable.CreateBracket(
        delegate
          {
            marker = vsTextStream.CreateStreamMarker(MARKERTYPE.MARKER_READONLY, range.StartOffset, range.Length, null);
          }
        , delegate
            {
              marker.UnadviseClient();
              marker.Invalidate();
              Marshal.ReleaseComObject(marker);
            });
    }

    #endregion

    #region IDocumentMarkup Implementation

    /// <summary>
    /// Forwards to the attribute-id overload with the fixed id "InvisibleMarkerType".
    /// </summary>
    public IHighlighter AddHighlighter(Key key, TextRange range, AreaType areaType, int layer, HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip)
    {
      return AddHighlighter(key, range, areaType, layer, "InvisibleMarkerType", errorStripeAttributes, tooltip);
    }

    public IHighlighter AddHighlighter(Key key, TextRange range, AreaType areaType, int layer, string attributeId, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip)
    {
      myLocks.Dispatcher.AssertAccess();

      // The constructor already tries to attach a stream marker, so the highlighter may be painted
      // before it is added to the sets.
      var highlighter = new VsHighlighter(this, range, areaType, key, layer, attributeId, errorStripeAttributes, tooltip, myHighlightingAttributeRegistry);

      myHighlighters.Add(highlighter);
      if (highlighter.Key != null)
        myHighlightersMap.Add(highlighter.Key, highlighter);

      Changed(new DocumentMarkupModifiedEventArgs(new[] { highlighter }, EmptyList<IHighlighter>.InstanceList,  EmptyList<IHighlighter>.InstanceList));
      return highlighter;
    }

    /// <summary>
    /// Initialised with an empty delegate so it can be raised without a null check.
    /// </summary>
    public event Action<DocumentMarkupModifiedEventArgs> Changed = delegate{};

    /// <summary>
    /// Returns false for null or for a highlighter that was already removed, so a second call, say
    /// from MarkerInvalidated and then Dispose, does nothing.
    /// </summary>
    public bool RemoveHighlighter(IHighlighter highlighter)
    {
      if (highlighter == null)
        return false;
      if (!myHighlighters.Contains(highlighter))
        return false;

      myHighlighters.Remove(highlighter);
      if (highlighter.Key != null)
        myHighlightersMap.Remove(highlighter.Key, highlighter);

      // Changed fires before the marker is released, so handlers reading Range still get the live
      // span; the cast holds because AddHighlighter creates only VsHighlighter instances.
      Changed(new DocumentMarkupModifiedEventArgs(EmptyList<IHighlighter>.InstanceList, new[] { highlighter }, EmptyList<IHighlighter>.InstanceList));
      ((VsHighlighter) highlighter).InvalidateMarker();
      return true;
    }

    void IDocumentMarkupImpl.FireHighlighterModified(IHighlighter highlighter)
    {
      Changed(new DocumentMarkupModifiedEventArgs(EmptyList<IHighlighter>.InstanceList, EmptyList<IHighlighter>.InstanceList, new[] {highlighter}));
    }

    /// <summary>
    /// No batching: each change raises Changed on its own.
    /// </summary>
    public IDisposable BatchChangeCookie()
    {
      return Disposable.Empty;
    }

    #endregion

    #region Implementation subclasses

    /// <summary>
    /// Doubles as the marker's VS client, so VS calls back into it for commands, tooltips and
    /// invalidation.
    /// </summary>
    class VsHighlighter : HighlighterBase, IVsTextMarkerClient
    {
      const int S_OK = 0;
      const int E_NOTIMPL = unchecked((int) 0x80004001);

      IVsTextStreamMarker myMarker;
      readonly VsDocumentMarkupWhidbey myMarkup;
      IRangeMarker myRange;

      public VsHighlighter([NotNull] VsDocumentMarkupWhidbey markup, TextRange range, AreaType areaType, Key key, int layer, string attributeId, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip, IHighlightingAttributeRegistry registry)
        : base(areaType, key, layer, attributeId, errorStripeAttributes, tooltip, registry)
      {
        if (markup == null)
          throw new ArgumentNullException("markup");
        myMarkup = markup;
        // Setting through the property asserts dispatcher access even though no marker exists yet.
        Marker = null;
        // The range marker tracks edits to the range until a stream marker takes over.
        myRange = new DocumentRange(myMarkup.myVsDocument, range).CreateRangeMarkerWithMappingToDocument();
        ToggleMarkerState();
      }

      /// <summary>
      /// Setting null unadvises, invalidates and releases the COM marker; myRange is left as it is.
      /// </summary>
      public void InvalidateMarker()
      {
        Marker = null;
      }

      public void ToggleMarkerState()
      {
        var vsDocument = myMarkup.myVsDocument;
        var vsDocumentOperationsHandler = vsDocument.DocumentOperationsHandler;
        var currentStream = vsDocument.TryGetVsTextStream();
        if (currentStream.IsNotNull)
        {
          //We have a new stream, must re-create the tag.
          if (Marker == null || GetMarkerStream() != currentStream)
          {
            // Without a saved range, such as after MarkerInvalidated, the position is gone and the
            // highlighter stays detached.
            if (myRange == null)
              return;

            var vsTextMarkerType = myMarkup.myVsHighlightingHelper.GetVSMarkerType(AttributeId);
            var range = myRange.Range;
            if (!range.IsValid)
              return;

            // The range must fit the stream; for example, range 5..12 on a stream of size 10 stays
            // detached.
            if (!TextRange.FromLength(currentStream.GetSize()).Contains(range))
              return;

            // Passing this as the client routes VS marker callbacks to the methods below.
            var stream = currentStream.CreateStreamMarker(vsTextMarkerType, range.StartOffset, range.Length, this);
            Marker = stream;
            stream.SetBehavior(0);

            // Once the marker owns the position, the range marker is dropped and Range reads the
            // marker.
            myRange = null;
            return;
          }
        }

        // This is also reached when the existing marker already belongs to the current stream; if
        // the document's handler is not the Whidbey one, the highlighter detaches.
        if (!(vsDocumentOperationsHandler is VsDocumentOperationsHandlerWhidbey) && (Marker != null))
        {
          // Range is read before Marker is cleared, since afterwards it would fall back to
          // myRange; a span that no longer fits the document text loses its position.
          var oldRange = Range;
          var document = myMarkup.myVsDocument;
          if (oldRange.IsValid && oldRange.StartOffset >= 0 && oldRange.EndOffset <= document.GetTextLength())
          {
            myRange = new DocumentRange(document, oldRange).CreateRangeMarkerWithMappingToDocument();
          }
          else
          {
            myRange = null;
          }

          Marker = null;
        }
      }

      /// <summary>
      /// Wraps the marker's buffer so ToggleMarkerState can compare it with the document's current
      /// stream.
      /// </summary>
      IVsTextBuffer GetMarkerStream()
      {
        if (Marker == null)
          return IVsTextBuffer.Null;

        myMarkup.myLocks.Dispatcher.AssertAccess();

        IVsTextStream textStream;
        Marker.GetStreamBuffer(out textStream).AssertSucceeded();
        return new IVsTextBuffer((Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer) textStream);
      }

      IVsTextStreamMarker Marker
      {
        get { return myMarker; }
        set
        {
          myMarkup.myLocks.Dispatcher.AssertAccess();

          // myMarker is already null before the old marker is invalidated, so any
          // MarkerInvalidated callback arriving then finds Marker null and returns.
          var oldValue = myMarker;
          if (myMarker != null)
            myMarkup.myMarkerToHighlighter.Remove(myMarker);

          myMarker = value;

          if (myMarker != null)
            myMarkup.myMarkerToHighlighter[myMarker] = this;
          else if (oldValue != null)
          {
            oldValue.UnadviseClient();
            oldValue.Invalidate();
            Marshal.ReleaseComObject(oldValue);
          }
        }
      }

      public override IDocument Document
      {
        get { return myMarkup.Document; }
      }

      public override bool IsValid
      {
        get
        {
          var marker = Marker;
          // Valid while attached, or while detached with a valid range marker.
          return marker != null || (myRange != null && myRange.IsValid);
        }
      }

      public override TextRange Range
      {
        get
        {
          var marker = Marker;
          if (marker == null)
            return myRange == null ? TextRange.InvalidRange : myRange.Range;

          myMarkup.myLocks.Dispatcher.AssertAccess();
          int start, length;
          // VS reports start and length; for start 4, length 3 this gives 4..7.
          marker.GetCurrentSpan(out start, out length);
          return new TextRange(start, start + length);
        }
      }

      #endregion

      #region IVsTextMarkerClient Implementation

      public int ExecMarkerCommand(IVsTextMarker pMarker, int iItem)
      {
        // The click is queued or run through ExecuteOrQueue and done under a read lock; S_OK is
        // returned at once whatever happens.
        myMarkup.myLocks.ExecuteOrQueue("VsDocumentMarkup.ExecMarkerCommand", delegate
        {
          switch (iItem)
          {
            case 0x101:
              using (myMarkup.myLocks.UsingReadLock())
                if (GutterMark != null && GutterMark.IsClickable)
                  GutterMark.OnClick(this);

              break;
          }
        });

        return S_OK;
      }

      public int GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf)
      {
        switch (iItem)
        {
          case 0x101:
            // For command 0x101 the flags are set only when the gutter mark is clickable, but S_OK
            // is returned either way; other commands give E_NOTIMPL.
            if (GutterMark != null && GutterMark.IsClickable)
              pcmdf[0] = (uint) (OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
            return S_OK;
        }

        return E_NOTIMPL;
      }

      public int GetTipText(IVsTextMarker pMarker, string[] pbstrText)
      {
        // If the reentrancy guard refuses, or there is no tooltip, VS gets an empty string.
        if (!myMarkup.myLocks.ReentrancyGuard.TryExecute("GetTipText", delegate
          {
            using (myMarkup.myLocks.UsingReadLock())
              pbstrText[0] = ToolTip ?? "";
          }))
          pbstrText[0] = "";

        return S_OK;
      }

      public void MarkerInvalidated()
      {
        if (Marker == null)
          return;

        // Removal also sets Marker to null through InvalidateMarker; clearing myRange keeps the
        // highlighter from reattaching and makes IsValid false.
        myMarkup.RemoveHighlighter(this);
        Marker = null;
        myRange = null;
      }

      /// <summary>
      /// These remaining client callbacks do nothing; Range reads position changes straight from
      /// the marker.
      /// </summary>
      public int OnAfterMarkerChange(IVsTextMarker pMarker)
      {
        return S_OK;
      }

      public void OnAfterSpanReload()
      {
      }

      public void OnBeforeBufferClose()
      {
      }

      public void OnBufferSave(string pszFileName)
      {
      }

      #endregion
    }
  }

}
