/*
 * Windows Forms panel that shows an error stripe whose state and drawing live in a
 * StandaloneErrorStripeDocument. The panel forwards painting, mouse moves, left clicks and tooltip
 * requests to that document, passing only the mouse Y for mouse events. In turn it repaints when
 * the document reports itself dirty and answers the document's view size requests with the panel's
 * Size. Init has to be called to initialize the document.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.TextControl.Markup;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;

namespace JetBrains.TextControl.Impl
{
    /// <summary>
    /// <c>StandaloneStripeControl</c> implements standalone error stripe with own document model.
    /// </summary>
    internal class StandaloneStripeControl : SafePanel, ITooltipProvider
    {
        private readonly StandaloneErrorStripeDocument myErrorStripeDocument;

        public StandaloneStripeControl(TextControlImpl textControl, IShellLocks shellLocks, IDocumentMarkupManager documentMarkupManager, IHighlighterCustomization highlighterCustomization, DefaultTextControlSchemeManager defaultTextControlSchemeManager, IThemedIconManager iconman)
        {
            // Both subscriptions below end with the text control's lifetime.
            var lifetime = ((ITextControl)textControl).Lifetime;
            myErrorStripeDocument = new StandaloneErrorStripeDocument(lifetime, textControl, shellLocks, documentMarkupManager, highlighterCustomization, defaultTextControlSchemeManager, iconman);
            myErrorStripeDocument.GottenDirty.Advise(lifetime, Invalidate);
            // The document asks for the view size through this event and receives the panel's Size
            // at the moment of the request.
            myErrorStripeDocument.ViewSizeRequested.Advise(lifetime, args => args.Out = Size);
            // users shouldn't be able to reach stripes with Tab 
            TabStop = false;
            BackColor = Color.White;
        }

        public StandaloneErrorStripeDocument ErrorStripeDocument
        {
            get
            {
                return myErrorStripeDocument;
            }
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            myErrorStripeDocument.Paint(args.Graphics);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int y = e.Y;
            // The cursor is chosen by the document from the vertical position alone.
            Cursor cursor = myErrorStripeDocument.GetCursor(y);
            Cursor = cursor;
        }

        public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
        {
      var args = new ErrorStripeTooltipEventArgs(point);
      myErrorStripeDocument.GetTooltip(args);
      // No tooltip object is created when the document reports none for this point.
      if (!args.HasTooltip) return null;

      return new TooltipInfo(args.TooltipPlainTextContent, args.ToolArea);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button reaches the document; other buttons are ignored.
            if (e.Button == MouseButtons.Left)
            {
                int y = e.Y;
                myErrorStripeDocument.OnMouseDown(y);
            }
        }

        public void Init()
        {
            myErrorStripeDocument.Init();
        }

        public void UpdateCanvas(ref CanvasUpdateArgs args)
        {
            // A static call on the document type; this panel's own document instance is not
            // involved.
            StandaloneErrorStripeDocument.UpdateCanvas(ref args);
        }
    }
}
