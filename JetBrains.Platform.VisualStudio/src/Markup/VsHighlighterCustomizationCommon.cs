/*
 * Supplies highlighter attributes adjusted by a Visual Studio specific override and caches the
 * result per registered attribute id. The cache is cleared whenever the text control scheme
 * reports a colors change, so later lookups recompute. New values are computed only on the
 * dispatcher thread. Calls from other threads, and overrides that throw, get the unmodified sample
 * back without caching it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.Markup;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.VsIntegration.Markup
{
  public abstract class VsHighlighterCustomizationCommon : HighlighterCustomization
  {
    private readonly IThreading myThreading;

    protected VsHighlighterCustomizationCommon([NotNull] Lifetime lifetime, [NotNull] DefaultTextControlSchemeManager textControlSchemeManager,
      [NotNull] IHighlightingAttributeRegistry highlightingAttributeRegistry, [NotNull] IThreading threading)
      : base(highlightingAttributeRegistry)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (textControlSchemeManager == null) throw new ArgumentNullException("textControlSchemeManager");
      if (threading == null) throw new ArgumentNullException("threading");
      myThreading = threading;

      textControlSchemeManager.ColorsChanged.Advise(lifetime, () => myColorsCache.Clear());
    }

    [NotNull]
    protected abstract HighlighterAttributes ApplyVsCustomizations([NotNull] HighlighterAttributes sample, [NotNull] string sRegisteredHighlighterAttributeId);

    /// <summary>
    /// Thread-safe because lookups can come from any thread, while writes happen only on the
    /// dispatcher thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, HighlighterAttributes> myColorsCache = new ConcurrentDictionary<string, HighlighterAttributes>();

    protected override HighlighterAttributes ApplyIdeCustomizations([NotNull] HighlighterAttributes sample, [NotNull] string sRegisteredHighlighterAttributeId)
    {
      if (sample == null) throw new ArgumentNullException("sample");
      if (sRegisteredHighlighterAttributeId == null) throw new ArgumentNullException("sRegisteredHighlighterAttributeId");
      HighlighterAttributes result = myColorsCache.TryGetValue(sRegisteredHighlighterAttributeId);
      if (result != null) return result;
      // Off the dispatcher thread the sample is returned as is and nothing is cached, so a later
      // call on the dispatcher can still compute the value.
      if (!myThreading.Dispatcher.CheckAccess()) return sample;
      try
      {
        var attributes = ApplyVsCustomizations(sample, sRegisteredHighlighterAttributeId);
        myColorsCache[sRegisteredHighlighterAttributeId] = attributes;
        return attributes;
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
        return sample;
      }
    }
  }
}
