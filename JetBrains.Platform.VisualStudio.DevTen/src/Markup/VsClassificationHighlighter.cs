using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Markup;
using JetBrains.TextControl.Markup.Impl;
using JetBrains.Threading;
using JetBrains.UI.RichText;
using JetBrains.Util;
using Microsoft.VisualStudio.Text.Classification;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  /// <summary>
  /// Highlighter whose range is tracked by a range marker and that lazily exposes one
  /// classification tag for the editor.
  /// </summary>
  internal class VsClassificationHighlighter : HighlighterBase
  {
    private readonly IRangeMarker myRange;
    private VsClassificationTag myTag;
    private readonly IProductNameAndVersion myProductNameAndVersion;
    private readonly IShellLocks myLocks;

    public VsClassificationHighlighter(IDocumentMarkup markup, TextRange range, AreaType areaType,
                                       Key key, int layer, string attributeId,
                                       [NotNull] ErrorStripeAttributes errorStripeAttributes,
                                       [CanBeNull] IHighlighterTooltipProvider highlighterTooltip,
                                       [NotNull] IHighlightingAttributeRegistry registry,
                                       IProductNameAndVersion productNameAndVersion,
                                       IShellLocks getComponent)
      : base(areaType, key, layer, attributeId, errorStripeAttributes, highlighterTooltip, registry)
    {
      myProductNameAndVersion = productNameAndVersion;
      myLocks = getComponent;
      // The marker follows document edits, so validity, document and range always come from it
      // rather than from the constructor arguments.
      myRange = new DocumentRange(markup.Document, range).CreateRangeMarkerWithMappingToDocument();
    }


    /// <summary>
    /// Returns the cached tag after the first success; null when no classification type is
    /// registered for the attribute or the tag cannot be created now, and then it retries on later calls.
    /// </summary>
    public VsClassificationTag CreateTag(IClassificationTypeRegistryService classificationRegistry)
    {
      if (myTag != null)
        return myTag;

      // Получим зарегистрированный MEF-овский IClassificationsType соответствующий нашему IHighlighter
      var type = classificationRegistry.GetClassificationType(VsHighlighterClassificationHelper.HighlighterId_To_ClassificationName(AttributeId, myProductNameAndVersion));
      if (type == null)
      {
        Logger.Fail("Highlighter {0} does not have corresponding MEF Classification Definition", AttributeId);
        return null;
      }

      // Создаём тэг
      var locks = myLocks;
      Action createTag = () =>
      {
        // The tag is built under the read lock with the reentrancy guard held; the tooltip
        // delegate reads RichTextToolTip only when asked.
        locks.ReentrancyGuard.AssertGuarded();
        using (locks.UsingReadLock())
          myTag = new VsClassificationTag(type, () => RichTextToolTip);
      };
      // The guard refuses on its own thread only while it runs an action, as when the tagger's
      // GetTags enumerates under it: the tag is then created within that action. On another thread
      // no tag is created and null is returned, so a later call retries.
      if (!locks.ReentrancyGuard.TryExecute("GetTags", createTag) && locks.Dispatcher.CheckAccess())
        createTag();

      return myTag;
    }

    public override bool IsValid
    {
      get { return myRange.IsValid; }
    }

    public override IDocument Document
    {
      get { return myRange.Document; }
    }

    public override TextRange Range
    {
      get { return myRange.Range; }
    }
    
  }
}
