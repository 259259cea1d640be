/*
 * Places a popup next to an anchor rectangle and publishes the placement through the inherited
 * Layout property. UpdateLayout runs RectangleDocker using the anchor rectangle, the popup Size,
 * the allowed dispositions, the padding and the screen bounds. It reruns whenever the anchor's
 * rectangle, Size, Dispositions or Padding changes. Each new layout's disposition is then promoted
 * in the sticky disposition list while UseStickyDispositions is on. The constructor holds back
 * layout until all of its initial values are set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
namespace JetBrains.UI
{
  public class DockingLayouter : PopupLayouter
  {
    protected int myPadding;
    /// <summary>
    /// Starts with the bottom-or-top dispositions and is reordered by Promote each time Layout
    /// changes.
    /// </summary>
    protected readonly StickyDisposition myDispositions = new StickyDisposition(Anchoring2D.AnchorBottomOrTop);
    protected bool myUseStickyDispositions = true;

    /// <summary>
    /// True only while the constructor assigns its properties, so the setters' UpdateLayout calls
    /// return at once.
    /// </summary>
    protected readonly bool mySuppressLayout;

    [NotNull]
    public readonly IProperty<IAnchoringRect> Anchor;

    public DockingLayouter(Lifetime lifetime, IAnchoringRect anchor)
      : this(lifetime, anchor, Anchoring2D.AnchorBottomOrTop)
    {      
    }

    public DockingLayouter(Lifetime lifetime, IAnchoringRect anchor, ICollection<Anchoring2D> dispositions, int padding = 0, bool stickydispositions = true)
      : base(lifetime)
    {
      if (anchor == null) throw new ArgumentNullException("anchor");
      if (dispositions == null) throw new ArgumentNullException("dispositions");

      //we suppress layout update here to compensate for the laying-out order dependency between anchor and layouter itself
      mySuppressLayout = true;

      var FUpdateLayout = new Action(UpdateLayout);
      try
      {
        Anchor = new Property<IAnchoringRect>(lifetime, "DockingLayouter.Anchor", anchor);
        Dispositions = dispositions;
        Padding = padding;
        UseStickyDispositions = stickydispositions;

        // For the current anchor value, the rectangle change is tied to the per-value lifetime la,
        // so every rectangle move triggers a relayout.
        Anchor.ForEachValue(lifetime, (la, a) => a.Rectangle.Change.Advise(la, FUpdateLayout));
      }
      finally
      {
        mySuppressLayout = false;
      }

      Layout.Change.Advise_NoAcknowledgement(myLifetime, args =>
        {
          if (UseStickyDispositions) myDispositions.Promote(args.New.Disposition);
        });

      // A size change relayouts through the same delegate as a rectangle change, and this
      // subscription is made only after suppression has ended.
      Size.Change.Advise_HasNew(this.myLifetime, args => FUpdateLayout());
    }

    public ICollection<Anchoring2D> Dispositions
    {
      get { return myDispositions.Dispositions; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");
        // An empty collection is rejected. A collection equal in sequence to the current one
        // returns early, without a relayout.
        if(value.Count==0) throw new ArgumentException("There must be at least one disposition specified.", "value");
        if (CollectionUtil.EqualEnumerables(value, myDispositions.Dispositions)) return;

        myDispositions.Dispositions = value;

        UpdateLayout();
      }
    }
    public int Padding
    {
      get { return myPadding; }
      set
      {
        if (value == myPadding) return;

        this.myPadding = value;

        UpdateLayout();
      }
    }

    public bool UseStickyDispositions
    {
      get { return myUseStickyDispositions; }
      // Changing this does not relayout; it only affects later Promote calls.
      set { myUseStickyDispositions = value; }
    }

    /// <summary>
    /// Virtual so subclasses can supply other bounds; by default this is the screen containing the
    /// anchor rectangle.
    /// </summary>
    public virtual Rectangle GetScreenBounds(Rectangle rectAnchor)
    {
      return Screen.GetBounds(rectAnchor);
    }

    protected virtual void UpdateLayout()
    {
      if (mySuppressLayout) return;

      var anchor = Anchor.Value;

      try
      {
        // With no anchor, docking is computed against an empty default Rect.
        var rect = anchor == null ? new System.Windows.Rect() : anchor.Rectangle.Value;
        var rectangle = rect.ToWinFormsRectangle96();
        Layout.Value = new RectangleDocker(rectangle, Size.Value, Dispositions, GetScreenBounds(rectangle), Padding).Result;
      }
      catch (Exception e)
      {
        // With no anchor there is nothing to describe, so the original exception is rethrown.
        // Otherwise it is wrapped with the anchor's type and text.
        if (anchor == null)
          throw;
        
        throw new InvalidOperationException(string.Format("Error updating layout against the {0} {1} anchor. {2}",
          anchor.GetType().AssemblyQualifiedName.QuoteIfNeeded(), anchor.ToString().QuoteIfNeeded(), e.Message), e);
      }
    }
  }
}
