/*
 * Exports a provider into the Left margin container, ordered after the Glyph margin. The margin's
 * full name joins a fixed prefix, "Margin" and the container name. The margin is Vertical, so its
 * children stack horizontally.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.TextControl.Marginal
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [ContentType(MarginContentType)]
    [TextViewRole(VsTextControlMarginProviderBaseDevTen.MarginTextViewRole)]
    [Name(MarginFullName)]
    [Order(After = "Glyph")]
    [MarginContainer(PredefinedMarginNames.Left)]
    internal class VsTextControlMarginProviderLeftDevTen : VsTextControlMarginProviderBaseDevTen
    {
        public const string MarginBaseName = PredefinedMarginNames.Left;
        public const string MarginFullName = "SyneLio Addin" + MarginNamePrefix + MarginBaseName;
        public VsTextControlMarginProviderLeftDevTen() : base(MarginFullName, Orientation.Vertical)
        { }
    }
}
