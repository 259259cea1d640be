/*
 * Turns VsClassificationTag tags on a buffer into VsClassificationRenderingTag spans the editor
 * can draw. An aggregator collects the source tags. Each one is mapped back onto this buffer's
 * snapshot and wrapped again with the same classification type. Change events from the aggregator
 * are forwarded span by span, and all errors are logged instead of reaching the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Util;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal class VsClassificationRenderingTagger : ITagger<VsClassificationRenderingTag>, IDisposable
  {
    private readonly ITextBuffer myBuffer;
    private readonly ITagAggregator<VsClassificationTag> myTagAggregator;
    
    public VsClassificationRenderingTagger(ITextBuffer buffer, IBufferTagAggregatorFactoryService aggregatorFactory)
    {
      myBuffer = buffer;
      myTagAggregator = aggregatorFactory.CreateTagAggregator<VsClassificationTag>(myBuffer);
      myTagAggregator.TagsChanged += OnAggregatedTagsChanged;
    }

    private void OnAggregatedTagsChanged(object sender, TagsChangedEventArgs e)
    {
      try
      {
        // With no subscribers the spans are not mapped at all. One mapping span can split into
        // several spans on this buffer, and each is raised as its own event.
        if (TagsChanged == null)
          return;
        foreach (var span in e.Span.GetSpans(myBuffer))
          TagsChanged(this, new SnapshotSpanEventArgs(span));

      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }
    
    #region ITagger{VsClassificationRenderingTag} members

    public IEnumerable<ITagSpan<VsClassificationRenderingTag>> GetTags(NormalizedSnapshotSpanCollection spans)
    {
      try
      {
        // The query is lazy: the aggregator is asked for tags only when the caller enumerates the
        // result, which happens after this try block has returned.
        return from tagSpan in myTagAggregator.GetTags(spans)
               from snapshotSpan in tagSpan.Span.GetSpans(myBuffer)
        select new TagSpan<VsClassificationRenderingTag>(snapshotSpan, new VsClassificationRenderingTag(tagSpan.Tag.Type));
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return EmptyList<ITagSpan<VsClassificationRenderingTag>>.InstanceList;
      }
    }

    public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

    #endregion

    #region IDisposable members

    /// <summary>
    /// Only the aggregator is disposed, and any error from doing so is logged rather than thrown.
    /// </summary>
    void IDisposable.Dispose()
    {
      try
      {
        myTagAggregator.Dispose();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    #endregion
  }
}
