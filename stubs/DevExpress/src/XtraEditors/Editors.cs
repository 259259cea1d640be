// Stand-in for DevExpress XtraEditors base editor, view info and painter (the product is not to be had here): an
// in-place editor's view info holds the edit value and bounds; its painter draws it into a cell.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.ViewInfo;

namespace DevExpress.XtraEditors
{
  public class BaseEdit : Control
  {
    public virtual string EditorTypeName
    {
      get { return string.Empty; }
    }

    public object EditValue { get; set; }
  }
}

namespace DevExpress.XtraEditors.ViewInfo
{
  /// <summary>A view info whose height follows its content at a given width.</summary>
  public interface IHeightAdaptable
  {
    int CalcHeight(Graphics g, int width);
  }

  public class BaseControlViewInfo
  {
    public Rectangle Bounds { get; set; }

    protected virtual void Assign(BaseControlViewInfo info)
    {
      Bounds = info.Bounds;
    }
  }

  public class BaseEditViewInfo : BaseControlViewInfo
  {
    private readonly RepositoryItem myItem;
    private object myEditValue;
    private AppearanceObject myPaintAppearance = new AppearanceObject();

    public BaseEditViewInfo(RepositoryItem item)
    {
      myItem = item;
    }

    public RepositoryItem Item
    {
      get { return myItem; }
    }

    /// <summary>Appearance the editor is painted with (the cell's row appearance while painted in a tree).</summary>
    public AppearanceObject PaintAppearance
    {
      get { return myPaintAppearance; }
      set { myPaintAppearance = value ?? new AppearanceObject(); }
    }

    public object EditValue
    {
      get { return myEditValue; }
      set
      {
        myEditValue = value;
        OnEditValueChanged();
      }
    }

    protected override void Assign(BaseControlViewInfo info)
    {
      base.Assign(info);
      var edit = info as BaseEditViewInfo;
      if (edit != null)
        myEditValue = edit.myEditValue;
    }

    protected virtual void OnEditValueChanged()
    {
    }

    public virtual Cursor GetMouseCursor(Point point)
    {
      return Cursors.Default;
    }

    public virtual bool IsSupportFastViewInfo
    {
      get { return true; }
    }

    public virtual bool DefaultAllowDrawFocusRect
    {
      get { return true; }
    }
  }
}

namespace DevExpress.XtraEditors.Drawing
{
  public class ControlGraphicsInfoArgs : ObjectInfoArgs
  {
    private readonly BaseControlViewInfo myViewInfo;

    public ControlGraphicsInfoArgs(BaseControlViewInfo viewInfo, GraphicsCache cache, Rectangle bounds)
      : base(cache)
    {
      myViewInfo = viewInfo;
      Bounds = bounds;
    }

    public BaseControlViewInfo ViewInfo
    {
      get { return myViewInfo; }
    }
  }

  public class BaseEditPainter
  {
    public void Draw(ControlGraphicsInfoArgs info)
    {
      DrawContent(info);
    }

    /// <summary>Draws the edit value as text; editor kinds with their own look override it.</summary>
    protected virtual void DrawContent(ControlGraphicsInfoArgs info)
    {
      var viewInfo = info.ViewInfo as BaseEditViewInfo;
      if (viewInfo == null || viewInfo.EditValue == null || info.Graphics == null)
        return;
      TextRenderer.DrawText(info.Graphics, viewInfo.EditValue.ToString(), Control.DefaultFont, info.Bounds, SystemColors.WindowText,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
  }

  public class CheckEditPainter : BaseEditPainter
  {
    protected override void DrawContent(ControlGraphicsInfoArgs info)
    {
      var viewInfo = info.ViewInfo as BaseEditViewInfo;
      bool isChecked = viewInfo != null && viewInfo.EditValue is bool && (bool)viewInfo.EditValue;
      var glyph = new Rectangle(info.Bounds.Left + (info.Bounds.Width - 13) / 2, info.Bounds.Top + (info.Bounds.Height - 13) / 2, 13, 13);
      ControlPaint.DrawCheckBox(info.Graphics, glyph, isChecked ? ButtonState.Checked : ButtonState.Normal);
    }
  }
}
