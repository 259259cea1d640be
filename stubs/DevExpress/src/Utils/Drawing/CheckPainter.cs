// Stand-in for DevExpress Utils.Drawing check box painting (the product is not to be had here): CheckObjectInfoArgs
// and a check box painter that draws through System.Windows.Forms' CheckBoxRenderer.
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.Utils.Drawing
{
  public class CheckObjectInfoArgs : StyleObjectInfoArgs
  {
    public CheckObjectInfoArgs(AppearanceObject appearance)
      : base(appearance)
    {
      CheckStyle = CheckStyles.Standard;
    }

    public CheckStyles CheckStyle { get; set; }
    public CheckState CheckState { get; set; }
    public Rectangle GlyphRect { get; set; }
  }

  public class CheckObjectPainter : ObjectPainter
  {
    private static readonly Size ourGlyphSize = new Size(13, 13);

    public override Rectangle CalcObjectMinBounds(ObjectInfoArgs e)
    {
      return new Rectangle(Point.Empty, ourGlyphSize);
    }

    public override void DrawObject(ObjectInfoArgs e)
    {
      var args = (CheckObjectInfoArgs)e;
      Rectangle glyph = args.GlyphRect.IsEmpty ? args.Bounds : args.GlyphRect;
      ButtonState state = args.CheckState == CheckState.Unchecked ? ButtonState.Normal : ButtonState.Checked;
      if ((args.State & ObjectState.Disabled) != 0)
        state |= ButtonState.Inactive;
      if ((args.State & ObjectState.Pressed) != 0)
        state |= ButtonState.Pushed;
      if (args.CheckState == CheckState.Indeterminate)
        ControlPaint.DrawMixedCheckBox(args.Graphics, glyph, state);
      else
        ControlPaint.DrawCheckBox(args.Graphics, glyph, state);
    }
  }

  /// <summary>Check box painter in the system (themed) look.</summary>
  public class WindowsXPCheckObjectPainter : CheckObjectPainter
  {
    public override void DrawObject(ObjectInfoArgs e)
    {
      var args = (CheckObjectInfoArgs)e;
      if (!Application.RenderWithVisualStyles)
      {
        base.DrawObject(e);
        return;
      }
      Rectangle glyph = args.GlyphRect.IsEmpty ? args.Bounds : args.GlyphRect;
      CheckBoxRenderer.DrawCheckBox(args.Graphics, glyph.Location, GetState(args));
    }

    private static CheckBoxState GetState(CheckObjectInfoArgs args)
    {
      bool disabled = (args.State & ObjectState.Disabled) != 0;
      bool pressed = (args.State & ObjectState.Pressed) != 0;
      bool hot = (args.State & ObjectState.Hot) != 0;
      switch (args.CheckState)
      {
        case CheckState.Checked:
          return disabled ? CheckBoxState.CheckedDisabled : pressed ? CheckBoxState.CheckedPressed : hot ? CheckBoxState.CheckedHot : CheckBoxState.CheckedNormal;
        case CheckState.Indeterminate:
          return disabled ? CheckBoxState.MixedDisabled : pressed ? CheckBoxState.MixedPressed : hot ? CheckBoxState.MixedHot : CheckBoxState.MixedNormal;
        default:
          return disabled ? CheckBoxState.UncheckedDisabled : pressed ? CheckBoxState.UncheckedPressed : hot ? CheckBoxState.UncheckedHot : CheckBoxState.UncheckedNormal;
      }
    }
  }
}
