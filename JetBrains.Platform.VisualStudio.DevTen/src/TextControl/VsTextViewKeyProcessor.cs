/*
 * Gives each interactive text view with text content a key processor, created by an exported MEF
 * factory. Each processor stores itself in its view's property bag so other code can find it. It
 * fires its Keyboard signal on every key-down and key-up preview, including events already
 * handled. The signal carries no key data.
 */
using System.ComponentModel.Composition;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using JetBrains.VsIntegration.DevTen.Interop.Extension;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
    internal class VsTextViewKeyProcessor : KeyProcessor
    {
        /// <summary>
        /// Gets this view's processor slot from the view's property bag, keyed by the processor
        /// type; the constructor fills it.
        /// </summary>
        [NotNull]
        public static IProperty<VsTextViewKeyProcessor> GetFromTextViewPropertyBag(ITextView view)
        {
            return view.GetPropertyByType(() => new Property<VsTextViewKeyProcessor>("VsTextViewKeyProcessor"));
        }

        internal readonly ISimpleSignal Keyboard = new SimpleSignal("Keyboard");

        public VsTextViewKeyProcessor(IWpfTextView vsTextView)
        {
            GetFromTextViewPropertyBag(vsTextView).Value = this;
        }

        public override void PreviewKeyDown(KeyEventArgs args)
        {
            Keyboard.Fire();
        }

        public override void PreviewKeyUp(KeyEventArgs args)
        {
            Keyboard.Fire();
        }

        /// <summary>
        /// True so the processor also sees key events that another handler has already marked
        /// handled.
        /// </summary>
        public override bool IsInterestedInHandledEvents
        {
            get { return true; }
        }

        [Export(typeof(IKeyProcessorProvider))]
        [Name("SyneLio AddinTextViewKeyProcessor")]
        [ContentType("text")]
        [TextViewRole(PredefinedTextViewRoles.Interactive)]
        [UsedImplicitly]
        internal sealed class Factory : IKeyProcessorProvider
        {
            #region Implementation of IKeyProcessorProvider

            /// <summary>
            /// Logger.Catch logs any failure in construction, and the editor then receives null
            /// instead of a processor.
            /// </summary>
            KeyProcessor IKeyProcessorProvider.GetAssociatedProcessor(IWpfTextView vsTextView)
            {
                VsTextViewKeyProcessor retval = null;
                Logger.Catch(() => retval = new VsTextViewKeyProcessor(vsTextView));
                return retval;
            }

            #endregion
        }
    }
}
