using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.TextControl.Marginal
{
    /// <summary>
    /// Exported under Bottom, placed after HorizontalScrollBar, and holding a horizontal margin;
    /// its name joins "SyneLio Addin", "Margin" and the container name.
    /// </summary>
    [Export(typeof(IWpfTextViewMarginProvider))]
    [ContentType(MarginContentType)]
    [TextViewRole(VsTextControlMarginProviderBaseDevTen.MarginTextViewRole)]
    [Name(MarginFullName)]
    [Order(After = "HorizontalScrollBar")]
    [MarginContainer(PredefinedMarginNames.Bottom)]
    internal class VsTextControlMarginProviderBottomDevTen : VsTextControlMarginProviderBaseDevTen
    {
        public const string MarginBaseName = PredefinedMarginNames.Bottom;
        public const string MarginFullName = "SyneLio Addin" + MarginNamePrefix + MarginBaseName;
        public VsTextControlMarginProviderBottomDevTen() : base(MarginFullName, Orientation.Horizontal)
        { }
    }
}
