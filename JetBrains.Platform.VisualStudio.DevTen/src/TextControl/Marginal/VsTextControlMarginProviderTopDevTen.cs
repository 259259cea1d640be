/*
 * Exports a provider into the Top margin container, ordered after the margin named "Top". The
 * margin's full name joins a fixed prefix, "Margin" and the container name. The margin is
 * Horizontal, so its children stack vertically.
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
    [Order(After = "Top")]
    [MarginContainer(PredefinedMarginNames.Top)]
    internal class VsTextControlMarginProviderTopDevTen : VsTextControlMarginProviderBaseDevTen
    {
        public const string MarginBaseName = PredefinedMarginNames.Top;
        public const string MarginFullName = "SyneLio Addin" + MarginNamePrefix + MarginBaseName;
        public VsTextControlMarginProviderTopDevTen() : base(MarginFullName, Orientation.Horizontal)
        { }
    }
}
