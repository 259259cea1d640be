/*
 * A plain classification tag that the rendering tagger builds to hand a classification type to the
 * editor.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal class VsClassificationRenderingTag : ClassificationTag
  {
    public VsClassificationRenderingTag(IClassificationType type)
      : base(type)
    {
    }
  }
}
