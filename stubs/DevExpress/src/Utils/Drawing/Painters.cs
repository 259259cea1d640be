// Stand-in for DevExpress Utils.Drawing (the product is not to be had here): the graphics cache, object states,
// info args and the object painter that measures and draws one element (check boxes, group boxes).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils.Drawing
{
  [Flags]
  public enum ObjectState
  {
    Normal = 0,
    Hot = 1,
    Pressed = 2,
    Disabled = 4,
    Selected = 8
  }

  public class GraphicsCache : IDisposable
  {
    private Graphics myGraphics;

    public GraphicsCache(Graphics graphics)
    {
      myGraphics = graphics;
    }

    public Graphics Graphics
    {
      get { return myGraphics; }
      set { myGraphics = value; }
    }

    public void Dispose()
    {
    }
  }

  public class ObjectInfoArgs
  {
    public ObjectInfoArgs()
    {
    }

    public ObjectInfoArgs(GraphicsCache cache)
    {
      Cache = cache;
    }

    public GraphicsCache Cache { get; set; }
    public Rectangle Bounds { get; set; }
    public ObjectState State { get; set; }

    public Graphics Graphics
    {
      get { return Cache == null ? null : Cache.Graphics; }
    }
  }

  public class StyleObjectInfoArgs : ObjectInfoArgs
  {
    private AppearanceObject myAppearance;

    public StyleObjectInfoArgs()
      : this(new AppearanceObject())
    {
    }

    public StyleObjectInfoArgs(AppearanceObject appearance)
    {
      myAppearance = appearance ?? new AppearanceObject();
    }

    public AppearanceObject Appearance
    {
      get { return myAppearance; }
      set { myAppearance = value; }
    }
  }

  public abstract class ObjectPainter
  {
    public virtual Rectangle CalcObjectMinBounds(ObjectInfoArgs e)
    {
      return Rectangle.Empty;
    }

    public virtual void DrawObject(ObjectInfoArgs e)
    {
    }

    /// <summary>Measures with the given graphics put into the args' cache for the call.</summary>
    public static Rectangle CalcObjectMinBounds(Graphics graphics, ObjectPainter painter, ObjectInfoArgs e)
    {
      GraphicsCache old = e.Cache;
      e.Cache = new GraphicsCache(graphics);
      try
      {
        return painter.CalcObjectMinBounds(e);
      }
      finally
      {
        e.Cache = old;
      }
    }

    public static void DrawObject(GraphicsCache cache, ObjectPainter painter, ObjectInfoArgs e)
    {
      GraphicsCache old = e.Cache;
      e.Cache = cache;
      try
      {
        painter.DrawObject(e);
      }
      finally
      {
        e.Cache = old;
      }
    }
  }
}
