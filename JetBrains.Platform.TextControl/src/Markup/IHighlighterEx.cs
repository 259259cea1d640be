/*
 * Extension method that lets callers ask a highlighter directly for its customized attributes.
 * Both arguments are checked, then the work is delegated to the customization's
 * GetCustomizedHighlighterAttributes.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup
{
  public static class IHighlighterEx
  {
    /// <exception cref="ArgumentNullException"><c>customization</c> is <c>null</c>.</exception>
    [NotNull]
    public static HighlighterAttributes GetCustomizedHighlighterAttributes(
      [NotNull] this IHighlighter thіs, [NotNull] IHighlighterCustomization customization)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (customization == null)
        throw new ArgumentNullException("customization");

      return customization.GetCustomizedHighlighterAttributes(thіs);
    }
  }
}
