/*
 * Keeps an image in an observable property and presents it as a windowless control. Any change of
 * the image raises both WantsResize and GottenDirty, so a host re-measures and repaints. The
 * desired size is the image size passed through Constrain with the host's limit. Painting draws
 * the image into a rectangle that AlignCenterAndDownscale derives from the image size and the
 * Bounds last given to SetBounds; SetLayout ignores its argument.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
	/// <summary>
	/// A control that hosts a bitmap that scales with some policy.
	/// </summary>
	public class BitmapWindowlessControl : IWindowlessControl, IConstrainableControl
	{
    public BitmapWindowlessControl()
		{
      Init();
    }

    public BitmapWindowlessControl([NotNull] Image bitmap)
    {
      // The check runs before Init, so a null image throws before any subscription is made.
      if (bitmap == null) throw new ArgumentNullException("bitmap");

      Init();
      // Assigned after Init so that the first image already raises both signals.
      Bitmap.Value = bitmap;
    }

    public BitmapWindowlessControl([NotNull] Lifetime lifetime, ThemedIconLoader icon)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      Init();
      // Init runs first, so each bitmap the icon pushes into Bitmap raises both signals until the
      // lifetime ends.
      icon.LiveGdipBitmapNotSure().FlowInto(lifetime, Bitmap, o => o);
    }

    [NotNull] private readonly IProperty<Image> myBitmap = new Property<Image>("Image", null);

    [NotNull]
    public IProperty<Image> Bitmap
    {
      get { return myBitmap; }
    }

    private void Init()
    {
      // Every constructor calls this before it sets Bitmap; otherwise the first value would raise
      // neither signal.
      Bitmap.Change.FlowInto(WantsResize);
      Bitmap.Change.FlowInto(GottenDirty);
    }

    private Rectangle myBounds;

    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      // With no image the control asks for 0x0.
      return Bitmap.Value == null ? new Size() : Bitmap.Value.Size.Constrain(limit);
    }

    public void Paint(Graphics g)
    {
      if (Bitmap.Value == null)
        return;
      // Until SetBounds is called, Bounds is the default empty rectangle.
      g.DrawImage(Bitmap.Value, Bitmap.Value.Size.AlignCenterAndDownscale(Bounds));
    }

    public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
    {
      myBounds = bounds;
    }

    public void SetLayout(LayoutResult layout)
    {
    }

    public bool AutoActivate { get; set; }

    public Rectangle Bounds
    {
      get { return myBounds; }
    }

    private readonly ISimpleSignal myGottenDirty = new SimpleSignal("GottenDirty");

    public ISimpleSignal GottenDirty
    {
      get { return myGottenDirty; }
    }

    private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }
	}
}
