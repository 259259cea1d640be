/*
 * Holds a screen-anchoring rectangle as an observable Rect property owned by a lifetime.
 * Subclasses write Rectangle.Value, and consumers read or observe it until the lifetime ends.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;

namespace JetBrains.UI
{
  public class AnchoringRect : IAnchoringRect
  {
    protected readonly Lifetime myLifetime;
    private readonly IProperty<Rect> myRectangle;

    public AnchoringRect([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // The label uses the runtime type name, so each subclass gets its own label rather than the
      // base name.
      myLifetime = lifetime.AssertEverTerminated(string.Format("AnchoringRect/{0}", GetType().Name));
      myRectangle = new Property<Rect>(myLifetime, "AnchoringRect");
    }
    
    public override string ToString()
    {
      return GetType().Name + "@" + Rectangle.Value;
    }

    public IProperty<Rect> Rectangle
    {
      get { return myRectangle; }
    }
  }
}
