/*
 * Connects the markup model to Visual Studio editor tagging. A MEF-exported provider creates a
 * tagger for each text buffer, and that one object serves adornment, classification and glyph tags
 * from the highlighters of the markup it is bound to. The tagger follows the buffer's document
 * property: on each change it unbinds from the old markup, binds to the new one and raises
 * TagsChanged for the whole buffer. Highlighter changes raise TagsChanged only for the joined
 * range of the affected highlighters, and that range is held back while the markup is out of sync.
 * Tag queries run under the shell read lock, and exceptions are logged rather than thrown.
 */
namespace JetBrains.VsIntegration.DevTen.Markup
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;

    using JetBrains.Application;
    using JetBrains.DataFlow;
    using JetBrains.DocumentModel;
    using JetBrains.TextControl;
    using JetBrains.TextControl.Markup;
    using JetBrains.Threading;
    using JetBrains.Util;
    using JetBrains.VsIntegration.DevTen.Interop.Extension;
    using JetBrains.VsIntegration.DevTen.Interop.Shim;
    using JetBrains.VsIntegration.DocumentModel.Whidbey;
    using JetBrains.VsIntegration.Whidbey.DocumentModel;

    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Text.Tagging;
    using Microsoft.VisualStudio.Utilities;

    using VSShell = Microsoft.VisualStudio.TextManager.Interop;
    using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;

    /// <summary>
    /// One instance implements all three tagger interfaces, so a single object answers every tag
    /// type for its buffer.
    /// </summary>
    internal class VsDocumentMarkupTagger : ITagger<VsTextAdornmentTag>, ITagger<VsClassificationTag>, ITagger<VsGlyphTag>
    {
        private readonly ITextBuffer myTextBuffer;
        private readonly IClassificationTypeRegistryService myRegistryService;

        /// <summary>
        /// Stays null until a document is bound; while it is null, GetTags returns empty lists.
        /// </summary>
        private VsDocumentMarkupDevTen myMarkup;
        private IDocumentOperationsHandlerWhidbey myDocumentOperationsHandler;
        private readonly string myMoniker;
        private readonly string myName;
        /// <summary>
        /// Collects the ranges of changes reported while the markup was out of sync. It is joined
        /// into the next in-sync notification and then cleared.
        /// </summary>
        private TextRange? myRangeToRepostRequest;

        public VsDocumentMarkupTagger(ITextBuffer textBuffer, IVsTextBuffer vsTextBuffer, IClassificationTypeRegistryService registryService)
        {
            myTextBuffer = textBuffer;
            myRegistryService = registryService;
            // The name and moniker are set only when tracing is on; they exist only for the trace
            // messages.
            if (TextControlManager.OptionTrace)
            {
                myName = StringUtil.GenerateRandomName(3);
                myMoniker = myTextBuffer.TryGetPathFromTextDocument().QuoteIfNeeded();
                Logger.LogMessage(string.Format("[Taggers]({1}) Created tagger over {0}.", myMoniker, myName));
            }

            // From here on, each change of the buffer's document rebinds the tagger through
            // DocumentChangedForTextBuffer.
            vsTextBuffer.JetDocument.Change.Advise(DocumentChangedForTextBuffer);
        }

        private void DocumentChangedForTextBuffer(PropertyChangedEventArgs<IDocument> args)
        {
            try
            {
                // Unbinding first detaches the handlers from the old markup, so that markup's
                // events no longer reach this tagger.
                if (myMarkup != null)
                {
                    UnbindFromMarkup();
                }

                // Without a new document the tagger stays unbound and later serves empty tag
                // lists.
                if (args.HasNew && args.New != null)
                {
                    BindToMarkup(PlatformObsoleteStatics.Instance.GetComponent<IDocumentMarkupManager>().GetMarkupModel(args.New));
                }

                // Runs even when nothing was bound, so the editor requeries the whole buffer and
                // drops tags from the old markup.
                MarkupUpdated();
            }
            catch (Exception exception)
            {
                // Failures during rebinding are logged and not passed back to the document
                // property that raised the change.
                Logger.LogException(exception);
            }
        }

        private void BindToMarkup(IDocumentMarkup markup)
        {
            // The cast throws if the manager returned another markup type;
            // DocumentChangedForTextBuffer then logs the exception and the tagger stays unbound.
            myMarkup = (VsDocumentMarkupDevTen)markup;
            myMarkup.Changed += HighlighterChanged;

            myDocumentOperationsHandler = ((VsDocumentWhidbey)myMarkup.Document).DocumentOperationsHandler;
            // After pending document operations run, the whole buffer is reported as changed.
            myDocumentOperationsHandler.PendingChangesExecuted += MarkupUpdated;

            if (TextControlManager.OptionTrace)
            {
                Logger.LogMessage(string.Format("[Taggers]({1}) Tagger bound to markup over {0}.", myMoniker, myName));
            }
        }

        /// <summary>
        /// Reverses BindToMarkup. It dereferences both fields, so it is called only after checking
        /// that myMarkup is set.
        /// </summary>
        private void UnbindFromMarkup()
        {
            myDocumentOperationsHandler.PendingChangesExecuted -= MarkupUpdated;
            myDocumentOperationsHandler = null;

            myMarkup.Changed -= HighlighterChanged;
            myMarkup = null;

            if (TextControlManager.OptionTrace)
            {
                Logger.LogMessage(string.Format("[Taggers]({1}) Tagger unbound from markup over {0}.", myMoniker, myName));
            }
        }

        private void MarkupUpdated()
        {
            // The handler is copied into a local so it cannot become null between the check and
            // the call.
            EventHandler<SnapshotSpanEventArgs> tagsChanged = myTagsChanged;
            if (tagsChanged == null)
                return;

            try
            {
                ITextSnapshot snapshot = myTextBuffer.CurrentSnapshot;
                // The span covers the whole current snapshot, from 0 to its length.
                var span = new SnapshotSpan(snapshot, 0, snapshot.Length);
                tagsChanged(this, new SnapshotSpanEventArgs(span));
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }

        private void HighlighterChanged(DocumentMarkupModifiedEventArgs args)
        {
            EventHandler<SnapshotSpanEventArgs> eventHandler = myTagsChanged;
            if (eventHandler == null)
                return;

            // ReSharper disable EmptyGeneralCatchClause
            TextRange? textRange = null;
            // Ranges of valid added and removed highlighters are joined into one range; for
            // example, 10..20 and 30..35 give 10..35.
            foreach (IHighlighter highlighter in args.Added.Concat(args.Removed))
            {
                if (highlighter.IsValid)
                    textRange = textRange == null ? highlighter.Range : textRange.Value.Join(highlighter.Range);
            }

            // If no affected highlighter is valid, there is nothing to report.
            if (textRange == null || !textRange.Value.IsValid)
                return;

            // While out of sync, the markup offsets may not match the buffer snapshot. The range
            // is saved for later instead of being reported.
            if (!args.IsInSync)
            {
                myRangeToRepostRequest = myRangeToRepostRequest == null
                    ? textRange
                    : textRange.Value.Join(myRangeToRepostRequest.Value);
                return;
            }

            // The first in-sync change also reports the ranges saved while out of sync, and then
            // clears them.
            textRange = myRangeToRepostRequest == null
                ? textRange
                : textRange.Value.Join(myRangeToRepostRequest.Value);
            myRangeToRepostRequest = null;

            // Null when the range starts at or past the end of the current snapshot.
            SnapshotSpan? span = CreateSpan(textRange.Value, myTextBuffer.CurrentSnapshot);
            if (span == null)
                return;

            try
            {
                eventHandler(this, new SnapshotSpanEventArgs(span.Value));
            }
            catch (Exception exception)
            {
                // there could be any exceptions in user code
                Logger.LogException(exception);
            }
            // ReSharper restore EmptyGeneralCatchClause
        }

        /// <summary>
        /// Precondition: the highlighter must be non-null and valid, otherwise this throws. Callers
        /// run inside GetTags, whose catch logs such exceptions.
        /// </summary>
        private static SnapshotSpan? CreateSpan(IHighlighter highlighter, ITextSnapshot snapshot)
        {
            if (highlighter == null)
                throw new ArgumentNullException("highlighter");

            if (!highlighter.IsValid)
                throw new ArgumentException("rangeable should be valid");

            return CreateSpan(highlighter.Range, snapshot);
        }

        /// <summary>
        /// Clamps the range to the snapshot. For a snapshot of length 50, range 40..60 becomes
        /// 40..50, and a range starting at 50 gives null.
        /// </summary>
        private static SnapshotSpan? CreateSpan(TextRange range, ITextSnapshot snapshot)
        {
            if (range.StartOffset >= snapshot.Length)
                return null;

            if (!TextRange.FromLength(snapshot.Length).Contains(range))
            {
                range = new TextRange(
                    Math.Max(range.StartOffset, 0),
                    Math.Min(range.EndOffset, TextRange.FromLength(snapshot.Length).EndOffset));
            }

            return new SnapshotSpan(snapshot, ConversionDevTen.ToSpan(range));
        }

        /// <summary>
        /// Each tagger interface goes through the shared GetTags with the enumerator for its
        /// highlighter kind.
        /// </summary>
        IEnumerable<ITagSpan<VsTextAdornmentTag>> ITagger<VsTextAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            return GetTags(spans, GetAdornmentTags);
        }

        IEnumerable<ITagSpan<VsClassificationTag>> ITagger<VsClassificationTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            return GetTags(spans, GetClassificationTags);
        }

        IEnumerable<ITagSpan<VsGlyphTag>> ITagger<VsGlyphTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            return GetTags(spans, GetGlyphTags);
        }


        /// <summary>
        /// Always returns a non-null list: empty when the platform or markup is missing, or after
        /// an exception.
        /// </summary>
        private IEnumerable<ITagSpan<T>> GetTags<T>(IEnumerable<SnapshotSpan> spans, Func<IEnumerable<SnapshotSpan>, IEnumerable<ITagSpan<T>>> tagEnumerator)
            where T : ITag
        {
            // With no platform instance there are no components to query, so nothing is tagged.
            if (!PlatformObsoleteStatics.HasInstance)
            {
                return EmptyList<ITagSpan<T>>.InstanceList;
            }

            try
            {
                IList<ITagSpan<T>> result = EmptyList<ITagSpan<T>>.InstanceList;

                if (myMarkup == null)
                {
                    // I guess it's possible, at least we handle it in case it happens.
                    return result;
                }

                try
                {
                    Action invokeTagEnumerating = delegate
                                    {
                                        // The read lock is held for the whole enumeration. ToList
                                        // forces the lazy iterator to finish inside the lock.
                                        using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingReadLock())
                                        {
                                            result = tagEnumerator(spans).ToList();
                                        }
                                    };

                    // If the guard returns false, the delegate is called directly, so tags are
                    // still computed.
                    if (!PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard.TryExecute("GetTags", invokeTagEnumerating))
                    {
                        invokeTagEnumerating();
                    }

                    return result;
                }
                catch (Exception exception)
                {
                    // Because result is assigned only after ToList completes, it is still the
                    // empty list here if enumeration failed.
                    Logger.LogException(exception);
                }

                // something went wrong, but we need to return an instance to avoid null references
                return result;
            }
            catch (Exception exception)
            {
                // Catches failures outside the inner block, such as resolving a component, and
                // returns an empty list.
                Logger.LogException(exception);
                return EmptyList<ITagSpan<T>>.InstanceList;
            }
        }

        /// <summary>
        /// Only VsUiElementHighlighter instances give adornment tags. A highlighter is skipped if
        /// its span cannot be clamped into the current snapshot or it produces no tag.
        /// </summary>
        private IEnumerable<ITagSpan<VsTextAdornmentTag>> GetAdornmentTags(IEnumerable<SnapshotSpan> spans)
        {
            foreach (var span in spans)
                foreach (var highlighter in myMarkup.GetHighlightersForTagger(new TextRange(span.Start, span.End)).OfType<VsUiElementHighlighter>())
                {
                    SnapshotSpan? spanToReport = CreateSpan(highlighter, myTextBuffer.CurrentSnapshot);
                    var tag = highlighter.CreateTag();
                    if (spanToReport != null && tag != null)
                        yield return new TagSpan<VsTextAdornmentTag>(spanToReport.Value, tag);
                }
        }

        /// <summary>
        /// Only VsGutterGlyphHighlighter instances give glyph tags, with the same skip rules as the
        /// adornment tags.
        /// </summary>
        private IEnumerable<ITagSpan<VsGlyphTag>> GetGlyphTags(IEnumerable<SnapshotSpan> spans)
        {
            // ReSharper disable LoopCanBeConvertedToQuery
            foreach (var span in spans)
                foreach (var highlighter in myMarkup.GetHighlightersForTagger(new TextRange(span.Start, span.End)).OfType<VsGutterGlyphHighlighter>())
                {
                    SnapshotSpan? spanToReport = CreateSpan(highlighter, myTextBuffer.CurrentSnapshot);
                    var tag = highlighter.CreateTag();
                    if (spanToReport != null && tag != null)
                        yield return new TagSpan<VsGlyphTag>(spanToReport.Value, tag);
                }

            // ReSharper restore LoopCanBeConvertedToQuery
        }

        /// <summary>
        /// Classification tags clamp against the requested span's own snapshot, not the buffer's
        /// current one, and the classification registry is passed in to build each tag.
        /// </summary>
        private IEnumerable<ITagSpan<VsClassificationTag>> GetClassificationTags(IEnumerable<SnapshotSpan> spans)
        {
            foreach (var span in spans)
                foreach (var highlighter in myMarkup.GetHighlightersForTagger(new TextRange(span.Start, span.End)).OfType<VsClassificationHighlighter>())
                {
                    VsClassificationHighlighter currentHighlighter = highlighter;
                    SnapshotSpan? spanToReport = CreateSpan(currentHighlighter, span.Snapshot);
                    var tag = highlighter.CreateTag(myRegistryService);
                    if (spanToReport != null && tag != null)
                        yield return new TagSpan<VsClassificationTag>(spanToReport.Value, tag);
                }
        }

        /// <summary>
        /// Backing delegate for TagsChanged; MarkupUpdated and HighlighterChanged read it to notify
        /// subscribers.
        /// </summary>
        private event EventHandler<SnapshotSpanEventArgs> myTagsChanged;
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged
        {
            // Adding and removing handlers only adjust the backing delegate; under tracing they
            // also log the current handler count.
            add
            {
                myTagsChanged += value;
                if (TextControlManager.OptionTrace)
                {
                    Logger.LogMessage(string.Format(
                        "[Taggers]({2}) Somebody sinked (now {1} handlers) tagger over {0}.",
                        myMoniker,
                        myTagsChanged != null ? myTagsChanged.GetInvocationList().Length : 0,
                        myName));
                }
            }

            remove
            {
                myTagsChanged -= value;
                if (TextControlManager.OptionTrace)
                {
                    Logger.LogMessage(string.Format(
                        "[Taggers]({2}) Somebody unsinked (now {1} handlers) tagger over {0}.",
                        myMoniker,
                        myTagsChanged != null ? myTagsChanged.GetInvocationList().Length : 0,
                        myName));
                }
            }
        }
    }

    /// <summary>
    /// Exported through MEF for the "text" content type and the three tag types this tagger
    /// implements.
    /// </summary>
    [Export(typeof(ITaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(VsTextAdornmentTag))]
    [TagType(typeof(VsClassificationTag))]
    [TagType(typeof(VsGlyphTag))]
    public class VsDocumentMarkupTaggerProvider : ITaggerProvider
    {
        /// <summary>
        /// Both imports are filled in by MEF composition, not by the constructor.
        /// </summary>
        [Import]
        private IClassificationTypeRegistryService myRegistryService;

        [Import]
        private IVsEditorAdaptersFactoryService myAdaptersFactoryService;

        private readonly string myName;

        public VsDocumentMarkupTaggerProvider()
        {
            if (TextControlManager.OptionTrace)
            {
                myName = StringUtil.GenerateRandomName(4);
            }

            // Logged whether or not tracing is on; without tracing, myName is null in this
            // message.
            Logger.LogMessage(string.Format("[Taggers]({0}) Tagger Provider is coming!", myName));
        }

        public ITagger<TTag> CreateTagger<TTag>(ITextBuffer buffer) where TTag : ITag
        {
            if (TextControlManager.OptionTrace)
            {
                Logger.LogMessage(string.Format("[Taggers]({0}) Tagger Provider is being asked for {1} tags over {2}.", myName, typeof(TTag), buffer.TryGetPathFromTextDocument().QuoteIfNeeded()));
            }
            try
            {
                // Buffers without a Visual Studio buffer adapter get no tagger, and null is
                // returned.
                VSShell.IVsTextBuffer vsTextBufferRaw = myAdaptersFactoryService.GetBufferAdapter(buffer);
                if (vsTextBufferRaw == null)
                {
                    if (TextControlManager.OptionTrace)
                    {
                        Logger.LogMessage(string.Format("[Taggers]({1}) Tagger Provider is skipping tagger creation because the buffer has no COM shim. Document path: {0}.", buffer.TryGetPathFromTextDocument().QuoteIfNeeded(), myName));
                    }

                    return null;
                }

                // The factory builds one VsDocumentMarkupTagger that covers all three tag types
                // for this buffer.
                var vsTextBuffer =
                    buffer.GetPropertyByType(
                        () => new VsDocumentMarkupTagger(buffer, new IVsTextBuffer(vsTextBufferRaw), myRegistryService));

                // If TTag is not one of the three implemented tag types, the cast fails, and this
                // is logged before returning null.
                var ret = vsTextBuffer as ITagger<TTag>;
                if (ret == null)
                {
                    var e = new InvalidOperationException("We have been asked for a tagger we do not expose.");
                    Logger.LogException(e);
                    return null;
                }

                return ret;
            }
            catch (Exception exception)
            {
                // Any failure while creating the tagger is logged, and the editor gets null
                // instead of an exception.
                Logger.LogException(exception);
                return null;
            }
        }
    }
}
