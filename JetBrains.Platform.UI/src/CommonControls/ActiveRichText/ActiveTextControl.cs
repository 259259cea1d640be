/*
 * Shows an IActiveText in two ways: as a plain WinForms control and as a DevExpress editor
 * registered under the name "ActiveTextEdit". The control paints the text across its client area,
 * tracks the mouse to switch the cursor over anchors, and shows the anchor under the last pointer
 * position in a message box on click. In the editor, the repository item registers the edit, view
 * info and painter types, and the view info copies DefaultFont and IsGuarded from that item into
 * its own ActiveText. The view info also serves as that text's color scheme. Edit value changes
 * and height requests both load the edit value's FormattedText into the ActiveText, under a shell
 * read lock when guarded. For color names it does not handle itself, the view info falls back to
 * DefaultColorScheme, which is built from SystemColors.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Drawing;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.ViewInfo;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Controls.ActiveRichText;

namespace JetBrains.CommonControls.ActiveRichText
{
  class PlaceholderA
  {
  }

  class PlaceholderB
  {
  }

  public class ActiveTextControl : Control
  {
    private readonly IActiveText myActiveText;
    /// <summary>
    /// OnClick receives no coordinates, so it relies on the position that OnMouseMove last stored
    /// here.
    /// </summary>
    private Point myLastMousePoint;

    public ActiveTextControl(IActiveText activeText)
    {
      if (activeText == null) throw new ArgumentNullException("activeText");
      myActiveText = activeText;

      // I believe this is a fasted way to draw our tooltips
      // If this is not - I expect to find more acceleration
      SetStyle(ControlStyles.AllPaintingInWmPaint, true);
      // With UserPaint, AllPaintingInWmPaint and DoubleBuffer, all drawing happens in OnPaint into
      // an off-screen buffer. ResizeRedraw repaints the whole client area on every resize.
      SetStyle(ControlStyles.UserPaint, true);
      SetStyle(ControlStyles.ResizeRedraw, true);
      SetStyle(ControlStyles.DoubleBuffer, true);
      SetStyle(ControlStyles.Selectable, false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // Paints with ClientRectangle, which is in control coordinates, so the text stays within
      // the client area wherever the control is placed.
      myActiveText.Paint(new PaintEventArgs(e.Graphics, ClientRectangle));
    }

    protected override void OnClick(EventArgs e)
    {
      base.OnClick(e);
      // A null anchor means the last pointer position was not over a link, and the click does
      // nothing.
      var anchor = myActiveText.GetAnchor(myLastMousePoint);
      if (anchor != null)
      {
        JetBrains.Util.MessageBox.ShowInfo(anchor);
      }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      myLastMousePoint = new Point(e.X, e.Y);
      myActiveText.NotifyMouseMove(e);

      if (myActiveText.GetAnchor(myLastMousePoint) != null)
        Cursor = Cursors.Hand;
      else
        Cursor = Cursors.Arrow;
      // Repaints at once after every move so any hover state changed by NotifyMouseMove shows
      // without waiting for the next paint.
      Refresh();
    }
  }

  public class ActiveTextEdit : BaseEdit
  {
    public override string EditorTypeName
    {
      get { return "ActiveTextEdit"; }
    }

    public override string Text
    {
      get { return "Actve text"; }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
    }
  }

  public class ActiveTextPainter : BaseEditPainter
  {
    protected override void DrawContent(ControlGraphicsInfoArgs info)
    {
      base.DrawContent(info);

      // The cast relies on the registration pairing this painter with ActiveTextViewInfo.
      IActiveText activeText = ((ActiveTextViewInfo)info.ViewInfo).ActiveText;
      if (activeText != null)
      {
        activeText.Paint(new PaintEventArgs(info.Graphics, info.Bounds));
      }
    }
  }

  public class ActiveTextRepositoryItem : RepositoryItem
  {
    static ActiveTextRepositoryItem()
    {
      // Runs once, before the type is first used, and binds the editor name to the edit,
      // repository item, view info and painter.
      EditorRegistrationInfo.Default.Editors.Add(new EditorClassInfo(
        "ActiveTextEdit",
        typeof (ActiveTextEdit),
        typeof (ActiveTextRepositoryItem),
        typeof (ActiveTextViewInfo),
        new ActiveTextPainter(),
        false));
    }

    public ActiveTextRepositoryItem(bool isGuarded)
    {
      IsGuarded = isGuarded;
    }

    public bool IsGuarded { get; private set; }

    #region RepositoryItem Members

    /// <summary>
    /// Base settings are copied, along with IsGuarded and DefaultFont of the source.
    /// </summary>
    public override void Assign(RepositoryItem item)
    {
      // When the source is some other RepositoryItem, frm is null and only the base settings are
      // copied. The finally block still calls EndUpdate after that early return.
      ActiveTextRepositoryItem frm = item as ActiveTextRepositoryItem;
      BeginUpdate();
      try
      {
        base.Assign(item);
        if (frm == null)
          return;
        IsGuarded = frm.IsGuarded;
        DefaultFont = frm.DefaultFont;
      }
      finally
      {
        EndUpdate();
      }
    }

    public override string EditorTypeName
    {
      get { return "ActiveTextEdit"; }
    }

    public override bool AutoHeight
    {
      get
      {
        return false;
      }
    }

    public Font DefaultFont { get; set; }

    #endregion
  }
}

namespace JetBrains.UI.Controls.ActiveRichText
{
  using JetBrains.CommonControls.ActiveRichText.Impl;
  using JetBrains.CommonControls.ActiveRichText;

  public class ActiveTextViewInfo : BaseEditViewInfo, IHeightAdaptable, IColorScheme
  {
    private readonly ActiveText myActiveText;

    public bool IsGuarded { get; private set; }

    public IActiveText ActiveText
    {
      get { return myActiveText; }
    }

    public override Cursor GetMouseCursor(Point point)
    {
      if (myActiveText.GetAnchor(point) != null)
        return Cursors.Hand;
      else
        return Cursors.Default;
    }

    public ActiveTextViewInfo(RepositoryItem repositoryItem)
      : base(repositoryItem)
    {
      // A repository item of another type leaves the font null and IsGuarded false.
      Font defaultFont = null;
      ActiveTextRepositoryItem repos = repositoryItem as ActiveTextRepositoryItem;
      if (repos != null)
      {
        defaultFont = repos.DefaultFont;
        IsGuarded = repos.IsGuarded;
      }

      myActiveText = new ActiveText(PlatformObsoleteStatics.Instance.GetComponent<FontsManager>());

      // Colors asked for by the ActiveText come back through GetColor below.
      myActiveText.ColorScheme = this;
      myActiveText.DefaultFont = defaultFont;
    }

    protected override void Assign(BaseControlViewInfo info)
    {
      base.Assign(info);

      ActiveTextViewInfo art = info as ActiveTextViewInfo;
      if (art != null)
      {
        // Takes over the other view info's content object directly rather than reading EditValue
        // again.
        myActiveText.Content = art.ActiveText.Content;
      }
    }

    /// <summary>
    /// Gets whether the current editor support fast viewinfos.
    /// </summary>
    public override bool IsSupportFastViewInfo
    {
      get { return false; }
    } // "Fast" viewinfos should be immutable, 

    protected override void OnEditValueChanged()
    {
      // When guarded, UpdateEditValue runs at once under a read lock if the reentrancy guard is
      // executing; otherwise the read lock is executed or queued.
      if (IsGuarded)
      {
        var locks = PlatformObsoleteStatics.Instance.GetComponent<ShellLocks>();
        if (locks.ReentrancyGuard.IsExecuting)
          locks.ExecuteWithReadLock(UpdateEditValue);
        else
          locks.ExecuteOrQueueReadLock("Update edit value", UpdateEditValue);
      }
      else
      {
        UpdateEditValue();
      }
    }

    private void UpdateEditValue()
    {
      // A null value keeps the previous content. A value that is neither FormattedText nor
      // IFormattedTextProvider sets the content to null.
      if (EditValue == null) return;
      FormattedText formattedText = EditValue as FormattedText;
      if (formattedText == null)
      {
        IFormattedTextProvider ftp = EditValue as IFormattedTextProvider;
        if (ftp != null)
        {
          formattedText = ftp.FormattedText;
        }
      }
      myActiveText.Content = formattedText;
    }

    public override bool DefaultAllowDrawFocusRect
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Loads the current edit value before measuring, then adds two pixels. For example, a measured
    /// height of 30 returns 32.
    /// </summary>
    public int CalcHeight(Graphics graphics, int width)
    {
      if (IsGuarded)
      {
        var locks = PlatformObsoleteStatics.Instance.GetComponent<ShellLocks>();
        if (locks.ReentrancyGuard.IsExecuting)
          locks.ExecuteWithReadLock(UpdateEditValue);
        else
          locks.ExecuteOrQueueReadLock("Update edit value", UpdateEditValue);
      }
      else
      {
        UpdateEditValue();
      }
      int height = myActiveText.CalculateHeight(graphics, width);
      return height + 2;
    }

    public int CalcHeight(GraphicsCache cache, int width)
    {
      return CalcHeight(cache.Graphics, width);
    }

    /// <summary>
    /// For LinkColor on the system highlight background (for example 0x3399FF), ForeColor is
    /// returned so links stay readable. Otherwise the lookup falls through to the default scheme,
    /// as every other name does.
    /// </summary>
    public Color GetColor(string name)
    {
      switch (name)
      {
        case "ForeColor":
          return PaintAppearance.ForeColor;

        case "BackColor":
          return PaintAppearance.BackColor;

        case "LinkColor":
          if (PaintAppearance.BackColor == SystemColors.Highlight)
            return PaintAppearance.ForeColor;
          break;
      }
      return DefaultColorScheme.Instance.GetColor(name);
    }
  }
}

namespace JetBrains.CommonControls.ActiveRichText.Impl
{
  public class DefaultColorScheme : IColorScheme
  {
    public static readonly DefaultColorScheme Instance = new DefaultColorScheme();

    private readonly System.Collections.Generic.Dictionary<string, Color> myColors =
      new System.Collections.Generic.Dictionary<string, Color>();

    private DefaultColorScheme()
    {
      // Copies every public static SystemColors color under its property name, then adds the three
      // logical names used by GetColor.
      foreach (PropertyInfo property in typeof (SystemColors).GetProperties(
        BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty))
      {
        myColors[property.Name] = (Color) property.GetValue(null, EmptyArray<object>.Instance);
      }
      myColors["ForeColor"] = SystemColors.WindowText;
      myColors["BackColor"] = SystemColors.Window;
      myColors["LinkColor"] = SystemColors.HotTrack;
    }

    public Color GetColor(string name)
    {
      if (name == null) throw new ArgumentNullException("name");
      if (name.Length <= 0) throw new ArgumentException("name.Length > 0");
      // An unknown name yields Black, while a null or empty name throws.
      if (!myColors.ContainsKey(name)) return Color.Black;
      return myColors[name];
    }
  }
}
