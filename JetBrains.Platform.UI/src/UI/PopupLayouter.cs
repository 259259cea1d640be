/*
 * Base for popup layouters, exposing a Layout property (initially LayoutResult.Empty) and a Size
 * property (initially the default size), both created on the layouter's lifetime. Subclasses such
 * as DockingLayouter recompute Layout when Size changes.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
namespace JetBrains.UI
{
  /// <summary>
  /// Base class for popup positioning and size computation
  /// </summary>
  public class PopupLayouter : IPopupLayouter
  {
    protected readonly Lifetime myLifetime;
    private readonly Property<LayoutResult> myLayout;
    private readonly Property<System.Drawing.Size> mySize;
    public PopupLayouter([NotNull]Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      // The lifetime is wrapped with AssertEverTerminated, labelled with the runtime subclass
      // name. All properties here and in subclasses are bound to this wrapped lifetime.
      myLifetime = lifetime.AssertEverTerminated(string.Format("PopupLayouter/{0}", GetType().Name));

      this.myLayout = new Property<LayoutResult>(this.myLifetime, "PopupLayouter::Layout", LayoutResult.Empty);
      this.mySize = new Property<System.Drawing.Size>(this.myLifetime, "PopupLayouter::Size", default(System.Drawing.Size));
    }
    public IProperty<LayoutResult> Layout
    {
      get
      {
        return this.myLayout;
      }
    }
    public IProperty<System.Drawing.Size> Size
    {
      get
      {
        return this.mySize;
      }
    }
  }
}
