// Stand-in for DevExpress XtraEditors SplitContainerControl (the product is not to be had here): two panels with a
// movable splitter between them; each panel may show a caption drawn by its group painter.
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils.Drawing;

namespace DevExpress.XtraEditors
{
  public class SplitGroupPanel : Panel
  {
    private GroupObjectPainter myPainter;
    private bool myShowCaption;

    public SplitGroupPanel(SplitContainerControl owner)
    {
      SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public bool ShowCaption
    {
      get { return myShowCaption; }
      set
      {
        myShowCaption = value;
        OnChanged();
      }
    }

    protected GroupObjectPainter Painter
    {
      get { return myPainter ?? (myPainter = CreatePainter()); }
    }

    protected virtual GroupObjectPainter CreatePainter()
    {
      return new GroupObjectPainter(this);
    }

    protected virtual bool CanShowCaption
    {
      get { return ShowCaption && !string.IsNullOrEmpty(Text); }
    }

    /// <summary>Lays the panel out again (caption height may change) and repaints it.</summary>
    protected void OnChanged()
    {
      PerformLayout();
      Invalidate();
    }

    private GroupObjectInfoArgs CreateInfo(Graphics graphics)
    {
      var info = new GroupObjectInfoArgs
                 {
                   Cache = new GraphicsCache(graphics),
                   Bounds = ClientRectangle,
                   Caption = Text,
                   ShowCaption = CanShowCaption
                 };
      Painter.CalcObjectMinBounds(info);
      return info;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
      if (IsHandleCreated)
        using (Graphics graphics = CreateGraphics())
        {
          int height = CreateInfo(graphics).CaptionBounds.Height;
          if (Padding.Top != height)
            Padding = new Padding(Padding.Left, height, Padding.Right, Padding.Bottom);
        }
      base.OnLayout(levent);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      Painter.DrawObject(CreateInfo(e.Graphics));
    }

    protected override void OnTextChanged(EventArgs e)
    {
      base.OnTextChanged(e);
      OnChanged();
    }
  }

  public class SplitContainerControl : Control
  {
    private const int SplitterSize = 4;
    private readonly SplitGroupPanel myPanel1;
    private readonly SplitGroupPanel myPanel2;
    private bool myHorizontal = true;
    private int mySplitterPosition = 100;
    private bool myDragging;

    public SplitContainerControl()
    {
      myPanel1 = CreatePanel();
      myPanel2 = CreatePanel();
      Controls.Add(myPanel1);
      Controls.Add(myPanel2);
    }

    public SplitGroupPanel Panel1
    {
      get { return myPanel1; }
    }

    public SplitGroupPanel Panel2
    {
      get { return myPanel2; }
    }

    /// <summary>True: panels side by side (vertical splitter); false: one above the other.</summary>
    public bool Horizontal
    {
      get { return myHorizontal; }
      set
      {
        myHorizontal = value;
        PerformLayout();
      }
    }

    public int SplitterPosition
    {
      get { return mySplitterPosition; }
      set
      {
        value = Math.Max(0, value);
        if (mySplitterPosition == value)
          return;
        mySplitterPosition = value;
        PerformLayout();
        OnSplitterPositionChanged();
      }
    }

    protected virtual SplitGroupPanel CreatePanel()
    {
      return new SplitGroupPanel(this);
    }

    /// <summary>
    /// This method is empty in this stub, which also has no SplitterPositionChanged event. The
    /// DevExpress control raises that event when the position changes.
    /// </summary>
    protected virtual void OnSplitterPositionChanged()
    {
    }

    private Rectangle SplitterBounds
    {
      get
      {
        return myHorizontal
          ? new Rectangle(mySplitterPosition, 0, SplitterSize, ClientSize.Height)
          : new Rectangle(0, mySplitterPosition, ClientSize.Width, SplitterSize);
      }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
      base.OnLayout(levent);
      Size size = ClientSize;
      if (myHorizontal)
      {
        int position = Math.Min(mySplitterPosition, Math.Max(0, size.Width - SplitterSize));
        myPanel1.SetBounds(0, 0, position, size.Height);
        myPanel2.SetBounds(position + SplitterSize, 0, Math.Max(0, size.Width - position - SplitterSize), size.Height);
      }
      else
      {
        int position = Math.Min(mySplitterPosition, Math.Max(0, size.Height - SplitterSize));
        myPanel1.SetBounds(0, 0, size.Width, position);
        myPanel2.SetBounds(0, position + SplitterSize, size.Width, Math.Max(0, size.Height - position - SplitterSize));
      }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      myDragging = e.Button == MouseButtons.Left && SplitterBounds.Contains(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (myDragging)
        SplitterPosition = myHorizontal ? e.X : e.Y;
      Cursor = myDragging || SplitterBounds.Contains(e.Location) ? (myHorizontal ? Cursors.VSplit : Cursors.HSplit) : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      myDragging = false;
    }
  }
}
