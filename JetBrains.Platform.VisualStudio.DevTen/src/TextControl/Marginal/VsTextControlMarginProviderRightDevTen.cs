/*
 * Exports a provider into the Right margin container, ordered after the VerticalScrollBar margin.
 * The margin's full name joins a fixed prefix, "Margin" and the container name. The margin is
 * Vertical, so its children stack horizontally.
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
    [Order(After = "VerticalScrollBar")]
    [MarginContainer(PredefinedMarginNames.Right)]
    internal class VsTextControlMarginProviderRightDevTen : VsTextControlMarginProviderBaseDevTen
    {
        public const string MarginBaseName = PredefinedMarginNames.Right;
        public const string MarginFullName = "SyneLio Addin" + MarginNamePrefix + MarginBaseName;
        public VsTextControlMarginProviderRightDevTen() : base(MarginFullName, Orientation.Vertical)
        { }
    }
}
