/*
 * Computes the attributes a highlighter is drawn with. It starts from either the highlighter's own
 * attributes or those registered under an id, then passes them through the overridable
 * ApplyIdeCustomizations hook. If the hook throws, the exception is logged and the attributes from
 * before the hook are returned, so a failing hook does not block the result.
 */
using System;
using JetBrains.Application;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup
{
  /// <summary>
  /// Provides highlighter customization for arbitrary tools.
  /// </summary>
  [ShellComponent]
  public class HighlighterCustomization : IHighlighterCustomization
  {
    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;

    /// <exception cref="ArgumentNullException"><c>highlightingAttributeRegistry</c> is <c>null</c>.</exception>
    public HighlighterCustomization([NotNull] IHighlightingAttributeRegistry highlightingAttributeRegistry)
    {
      if (highlightingAttributeRegistry == null)
        throw new ArgumentNullException("highlightingAttributeRegistry");

      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
    }

    /// <summary>
    /// The base behavior returns the sample unchanged; a derived class overrides this to adjust
    /// attributes for a given registered id.
    /// </summary>
    protected virtual HighlighterAttributes ApplyIdeCustomizations([NotNull] HighlighterAttributes sample,
      [NotNull] string sRegisteredHighlighterAttributeId)
    {
      return sample;
    }

    /// <exception cref="ArgumentNullException"><c>highlighter</c> is <c>null</c>.</exception>
    HighlighterAttributes IHighlighterCustomization.GetCustomizedHighlighterAttributes([NotNull] IHighlighter highlighter)
    {
      if (highlighter == null)
        throw new ArgumentNullException("highlighter");

      HighlighterAttributes h = highlighter.Attributes;

      try
      {
        // A highlighter whose AttributeId is empty keeps its own attributes and never reaches the
        // hook.
        if (!highlighter.AttributeId.IsEmpty())
          h = ApplyIdeCustomizations(h, highlighter.AttributeId);
      }
      catch (Exception exc)
      {
        Logger.LogException(exc);
      }

      return h;
    }

    /// <exception cref="ArgumentNullException"><c>sHighlighterAttributeId</c> is <c>null</c>.</exception>
    HighlighterAttributes IHighlighterCustomization.GetCustomizedRegisteredHighlighterAttributes(
      [NotNull] string sHighlighterAttributeId)
    {
      // An id for which IsEmpty holds is rejected before the registry lookup.
      if (sHighlighterAttributeId.IsEmpty())
        throw new ArgumentNullException("sHighlighterAttributeId");

      HighlighterAttributes h = myHighlightingAttributeRegistry.GetAttributes(sHighlighterAttributeId);

      try
      {
        h = ApplyIdeCustomizations(h, sHighlighterAttributeId);
      } catch (Exception exc)
      {
        Logger.LogException(exc);
      }

      return h;
    }
  }
}
