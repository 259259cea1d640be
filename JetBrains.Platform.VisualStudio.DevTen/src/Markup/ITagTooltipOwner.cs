/*
 * Declares an internal contract for supplying a tag's tooltip as rich text.
 */
using JetBrains.Annotations;
using JetBrains.UI.RichText;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal interface ITagTooltipOwner
  {
    RichTextBlock GetTooltip();
  }
}
