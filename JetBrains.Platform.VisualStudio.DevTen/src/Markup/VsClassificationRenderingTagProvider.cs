/*
 * Exported through MEF for the text content type, this provider gives each buffer its own
 * rendering tagger, built from the imported aggregator factory service.
 */
using System;
using System.ComponentModel.Composition;
using JetBrains.Util;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  [Export(typeof(ITaggerProvider))]
  [ContentType("text")]
  [TagType(typeof(VsClassificationRenderingTag))]
  internal class VsClassificationRenderingTagProvider : ITaggerProvider
  {
    [Import]
    internal IBufferTagAggregatorFactoryService TagAggregatorFactoryService { get; set; }

    /// <summary>
    /// If building the tagger fails, the error is logged and null is returned. The "as" cast also
    /// gives null when T is not a matching tag type.
    /// </summary>
    public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
    {
      try
      {
        return new VsClassificationRenderingTagger(buffer, TagAggregatorFactoryService) as ITagger<T>;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return null;
      }
    }
  }
}
