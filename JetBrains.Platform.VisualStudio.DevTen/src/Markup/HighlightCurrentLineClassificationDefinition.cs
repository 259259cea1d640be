/*
 * Exports to the editor, through MEF, a classification type named by Name, based on the
 * formal-language type, together with a user-visible format for it. The format is placed between
 * two other named priorities and carries a default background color.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  [Name(Name)]
  [Order(After = "SyneLio Addin Highlight Priority", Before = "SyneLio Addin Top Priority")]
  [Export(typeof(EditorFormatDefinition))]
  [DisplayName(Name)]
  [UserVisible(true)]
  [UsedImplicitly]
  [ClassificationType(ClassificationTypeNames = HighlightCurrentLineClassificationDefinition.Name)]
  internal class HighlightCurrentLineClassificationDefinition : ClassificationFormatDefinition
  {
    /// <summary>
    /// One string serves as the export name, display name, classification-type key and
    /// type-definition name, so the format and the type stay matched.
    /// </summary>
    public const string Name = "SyneLio Addin Current Line Highlight";
    public static readonly Color DefaultBackgroundColor = Color.FromRgb(0xFF, 0xFF, 0xE0);
    public static readonly double DefaultBackgroundOpacity = 0.20;

    public HighlightCurrentLineClassificationDefinition()
    {
      DisplayName = Name;
      BackgroundColor = DefaultBackgroundColor;
    }

    [Name(Name)]
    [Export]
    [BaseDefinition(PredefinedClassificationTypeNames.FormalLanguage)]
    internal ClassificationTypeDefinition ClassificationTypeDefinition;
  }
}
