/*
 * Pairs a classification type with a tooltip callback. The callback runs on every GetTooltip call,
 * so the tooltip comes from its owner at that moment, not from a copy taken when the tag was made.
 */
using System;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using JetBrains.UI.RichText;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal class VsClassificationTag : ITag, ITagTooltipOwner
  {
    private readonly IClassificationType myType;
    private readonly Func<RichTextBlock> myTooltip;

    public VsClassificationTag(IClassificationType type, Func<RichTextBlock> tooltip)
    {
      myType = type;
      myTooltip = tooltip;
    }

    public IClassificationType Type
    {
      get { return myType; }
    }

    public RichTextBlock GetTooltip()
    {
      return myTooltip();
    }
  }
}
