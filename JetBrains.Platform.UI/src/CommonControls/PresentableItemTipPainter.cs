/*
 * Measures and paints a presentable item as a windowless control, delegating both to
 * PresentableItemRenderer at 96 dpi with the icon manager given at construction. The item and its
 * render parameters sit in observable properties. Init routes every change of either property into
 * WantsResize and GottenDirty, so the host re-measures and repaints. The host asks GetDesiredSize
 * for a size, places the control with SetBounds, and then Paint draws into those stored bounds.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
    public class PresentableItemTipPainter : IWindowlessControl, IConstrainableControl, IHaveRenderParams
    {
        [NotNull]
        protected readonly IProperty<IPresentableItem> myPresentableItem = new Property<IPresentableItem>("PresentableItem", null);

        [NotNull]
        protected readonly IProperty<RenderParams> myRenderParams = new Property<RenderParams>("RenderParams", JetBrains.UI.RenderParams.Empty);

        /// <summary>
        /// Written only by SetBounds and read by Paint. Until SetBounds is called it is the empty
        /// rectangle at 0,0.
        /// </summary>
        protected Rectangle myBounds;

        private readonly IThemedIconManager myThemedIconManager;
        private readonly SimpleSignal myGottenDirty = new SimpleSignal("GottenDirty");
        private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

        public PresentableItemTipPainter([NotNull] IPresentableItem presentableitem,
                                         [NotNull] RenderParams renderparams,
                                         [NotNull] IThemedIconManager themedIconManager)
        {
            if (presentableitem == null) throw new ArgumentNullException("presentableitem");
            if (renderparams == null) throw new ArgumentNullException("renderparams");
            if (themedIconManager == null) throw new ArgumentNullException("themedIconManager");
            // Both values are assigned before Init wires the change signals, so construction
            // itself raises neither WantsResize nor GottenDirty.
            PresentableItem.Value = presentableitem;
            RenderParams.Value = renderparams;
            myThemedIconManager = themedIconManager;
            Init();
        }

        public PresentableItemTipPainter([NotNull] IPresentableItem presentableitem,
                                         [NotNull] IThemedIconManager themedIconManager)
        {
            if (presentableitem == null) throw new ArgumentNullException("presentableitem");
            if (themedIconManager == null) throw new ArgumentNullException("themedIconManager");
            PresentableItem.Value = presentableitem;
            myThemedIconManager = themedIconManager;
            Init();
        }

        public PresentableItemTipPainter([NotNull] RichText text,
                                         [NotNull] IThemedIconManager themedIconManager)
            : this(new PresentableItem(text), themedIconManager)
        {
        }

        public PresentableItemTipPainter([NotNull] string text,
                                         [NotNull] IThemedIconManager themedIconManager)
            : this(new RichText(text), themedIconManager)
        {
        }

        public IProperty<IPresentableItem> PresentableItem
        {
            get { return myPresentableItem; }
        }

        private void Init()
        {
            // After this wiring, any later change to the item or to the render parameters raises
            // both signals.
            PresentableItem.Change.FlowInto(WantsResize);
            PresentableItem.Change.FlowInto(GottenDirty);
            RenderParams.Change.FlowInto(WantsResize);
            RenderParams.Change.FlowInto(GottenDirty);
        }

        public override string ToString()
        {
            // When the item has non-empty rich text, its plain text is returned. Otherwise the
            // result falls back to object.ToString, which gives the type name.
            if (myPresentableItem.Value != null && !RichText.IsNullOrEmpty(myPresentableItem.Value.RichText))
                return myPresentableItem.Value.RichText.Text;

            return base.ToString();
        }

        public IProperty<RenderParams> RenderParams
        {
            get { return myRenderParams; }
        }

        public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
        {
            // The renderer measures at 96 dpi, and Constrain then bounds the size it reports by
            // limit.
            return PresentableItemRenderer.Measure(gc.Graphics, PresentableItem.Value, RenderParams.Value, myThemedIconManager,
                                                        RasterizationResolution.DeviceIndependent96dpi).Constrain(limit);
        }

        public void Paint([NotNull] Graphics g)
        {
            if (g == null) throw new ArgumentNullException("g");
            // Draws into whatever rectangle SetBounds last stored. The graphics container passed
            // to SetBounds is not kept.
            PresentableItemRenderer.Render(g, PresentableItem.Value, Bounds, RenderParams.Value, myThemedIconManager,
                                           RasterizationResolution.DeviceIndependent96dpi);
        }

        public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
        {
            myBounds = bounds;
        }

        /// <summary>
        /// Layout results are ignored. Placement comes only from SetBounds.
        /// </summary>
        public void SetLayout(LayoutResult layout)
        {

        }

        #region IWindowlessControl Members

        public bool AutoActivate
        {
            get { return false; }
            // AutoActivate always reads false, and any attempt to set it throws
            // NotSupportedException.
            set { throw new NotSupportedException(); }
        }

        public Rectangle Bounds
        {
            get { return myBounds; }
        }

        public ISimpleSignal GottenDirty
        {
            get { return myGottenDirty; }
        }

        public ISimpleSignal WantsResize
        {
            get { return myWantsResize; }
        }

        #endregion
    }
}
