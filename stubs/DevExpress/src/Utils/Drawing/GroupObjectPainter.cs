// Stand-in for DevExpress Utils.Drawing group painting (the product is not to be had here): a group (panel) with a
// caption strip on top; the painter measures and draws the caption.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils.Drawing
{
  public class GroupObjectInfoArgs : StyleObjectInfoArgs
  {
    public Rectangle CaptionBounds { get; set; }
    public string Caption { get; set; }
    public bool ShowCaption { get; set; }
  }

  public class GroupObjectPainter : ObjectPainter
  {
    private readonly Control myOwner;

    public GroupObjectPainter(Control owner)
    {
      myOwner = owner;
    }

    public Control Owner
    {
      get { return myOwner; }
    }

    /// <summary>Height of the caption strip (0 when no caption is shown).</summary>
    public int CalcCaptionHeight(GroupObjectInfoArgs info)
    {
      return info.ShowCaption ? CalcCaptionContentHeight(info) : 0;
    }

    /// <summary>Lays out the caption strip at the top of the args' bounds.</summary>
    public override Rectangle CalcObjectMinBounds(ObjectInfoArgs e)
    {
      var info = (GroupObjectInfoArgs)e;
      int height = CalcCaptionHeight(info);
      info.CaptionBounds = new Rectangle(info.Bounds.Left, info.Bounds.Top, info.Bounds.Width, height);
      return new Rectangle(info.Bounds.Location, new Size(info.Bounds.Width, height));
    }

    public override void DrawObject(ObjectInfoArgs e)
    {
      var info = (GroupObjectInfoArgs)e;
      if (info.ShowCaption && !info.CaptionBounds.IsEmpty)
        DrawCaption(info);
    }

    protected virtual void DrawCaption(GroupObjectInfoArgs info)
    {
      info.Graphics.FillRectangle(SystemBrushes.Control, info.CaptionBounds);
      TextRenderer.DrawText(info.Graphics, info.Caption, myOwner.Font, info.CaptionBounds, SystemColors.ControlText,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
    }

    protected virtual int CalcCaptionContentHeight(GroupObjectInfoArgs info)
    {
      return myOwner.Font.Height + 4;
    }
  }
}
