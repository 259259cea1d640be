/*
 * Gives each interactive text view with Text content a mouse processor, created by an exported MEF
 * factory. The processor stores itself in the view's property bag for lookup. Its Postprocess
 * overrides run after the editor's own handling. Left and right presses both fire MouseDown,
 * releases of either button fire MouseUp, and moves fire MouseMove. Each signal passes on the WPF
 * event arguments unchanged.
 */
using System.ComponentModel.Composition;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
    internal class VsTextViewMouseProcessor : MouseProcessorBase
    {
        [NotNull]
        public static IProperty<VsTextViewMouseProcessor> GetFromTextViewPropertyBag(ITextView view)
        {
            return view.GetPropertyByType(() => new Property<VsTextViewMouseProcessor>("VsTextViewMouseProcessor"));
        }

        /// <summary>
        /// MouseDown and MouseUp merge both buttons, so subscribers must read ChangedButton on the
        /// arguments to tell left from right.
        /// </summary>
        public readonly ISignal<MouseButtonEventArgs> MouseDown = new Signal<MouseButtonEventArgs>("MouseDown");
        public readonly ISignal<MouseEventArgs> MouseMove = new Signal<MouseEventArgs>("MouseMove");
        public readonly ISignal<MouseButtonEventArgs> MouseUp = new Signal<MouseButtonEventArgs>("MouseUp");

        public VsTextViewMouseProcessor(IWpfTextView vsTextView)
        {
            GetFromTextViewPropertyBag(vsTextView).Value = this;
        }

        public override void PostprocessMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            MouseDown.Fire(e);
        }

        public override void PostprocessMouseRightButtonDown(MouseButtonEventArgs e)
        {
            MouseDown.Fire(e);
        }

        public override void PostprocessMouseMove(MouseEventArgs e)
        {
            MouseMove.Fire(e);
        }

        public override void PostprocessMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            MouseUp.Fire(e);
        }

        public override void PostprocessMouseRightButtonUp(MouseButtonEventArgs e)
        {
            MouseUp.Fire(e);
        }

        [Export(typeof(IMouseProcessorProvider))]
        [Name("SyneLio AddinTextViewMouseProcessor")]
        [ContentType("Text")]
        [TextViewRole(PredefinedTextViewRoles.Interactive)]
        [UsedImplicitly]
        internal sealed class Factory : IMouseProcessorProvider
        {
            #region Implementation of IMouseProcessorProvider

            /// <summary>
            /// Logger.Catch logs any failure in construction, and the editor then receives null
            /// instead of a processor.
            /// </summary>
            IMouseProcessor IMouseProcessorProvider.GetAssociatedProcessor(IWpfTextView vsTextView)
            {
                VsTextViewMouseProcessor retval = null;
                Logger.Catch(() => retval = new VsTextViewMouseProcessor(vsTextView));
                return retval;
            }

            #endregion
        }
    }
}
