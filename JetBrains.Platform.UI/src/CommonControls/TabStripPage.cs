/*
 * A tab page built on PresentableItem that adds a content control, tooltip text, a disabled flag,
 * a tag, and activation and closing events. The page collection attaches a page to its strip
 * through SetOwner and clears that link on removal. While owned, text, image and tooltip changes
 * reach the strip through NotifyNodeChanged, and content changes through ContentControlChanged.
 * BeforeActivate, AfterActivate and BeforeDeactivate raise the matching events, and Activating can
 * veto through Cancel. CanClose only asks the Closing handlers, while Close actually removes the
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls
{
  [DesignTimeVisible(false)]
  [ToolboxItem(false)]
  public class TabStripPage : PresentableItem
  {
    /// <summary>
    /// Null while the page belongs to no strip's collection.
    /// </summary>
    private TabStrip myTabStrip;
    /// <summary>
    /// Null means the close button is always shown.
    /// </summary>
    private readonly Func<bool> myShowCloseButtonDelegate;

    public TabStripPage()
    {
    }

    public TabStripPage(Func<bool> showCloseButtonDelegate)
    {
      myShowCloseButtonDelegate = showCloseButtonDelegate;
    }

    public TabStripPage(Control contentControl, RichText richText) : base(richText)
    {
      myContentControl = contentControl;
    }

    public TabStripPage(Control contentControl, string title, Func<bool> showCloseButtonDelegate) : base(title)
    {
      myContentControl = contentControl;
      myShowCloseButtonDelegate = showCloseButtonDelegate;
    }

    public TabStripPage(RichText richText) : base(richText)
    {
    }

    public TabStripPage(string title) : base(title)
    {
    }

    public TabStripPage(Control contentControl, RichText richText, IList<PresentableItemImage> images) : base(richText, images)
    {
      myContentControl = contentControl;
    }

    public TabStripPage(Control contentControl, string title, IList<PresentableItemImage> images) : base(title, images)
    {
      myContentControl = contentControl;
    }

    public TabStripPage(RichText richText, IList<PresentableItemImage> images) : base(richText, images)
    {
    }

    public TabStripPage(string title, IList<PresentableItemImage> images) : base(title, images)
    {
    }

    /// <summary>
    /// The base default constructor leaves the text empty.
    /// </summary>
    public TabStripPage(Control contentControl)
    {
      myContentControl = contentControl;
    }

    public TabStripPage(Control contentControl, string title, IList<PresentableItemImage> images, Func<bool> showCloseButtonDelegate)
      : this(contentControl, title, images)
    {
      myShowCloseButtonDelegate = showCloseButtonDelegate;
    }

    private RichText myTooltipText;

    public RichText TooltipText
    {
      get { return myTooltipText; }
      // Notifies the owning strip even when the value is unchanged.
      set
      {
        myTooltipText = value;
        UpdateItem();
      }
    }

    internal void SetOwner(TabStrip tabStrip)
    {
      myTabStrip = tabStrip;
    }

    /// <summary>
    /// Runs the base hook, then tells the owning strip to refresh; pages not yet in a strip notify
    /// nobody.
    /// </summary>
    protected override void UpdateItem()
    {
      base.UpdateItem();
      if (myTabStrip != null)
        myTabStrip.NotifyNodeChanged();
    }

    public bool IsDisabled { get; set; }

    [CanBeNull]
    public TabStrip TabStrip
    {
      get { return myTabStrip; }
    }

    private Control myContentControl;

    public Control ContentControl
    {
      get { return myContentControl; }
      // Unlike TooltipText, an unchanged value is ignored. Otherwise the owning strip, if any,
      // receives ContentControlChanged.
      set
      {
        if (myContentControl == value)
          return;

        myContentControl = value;
        if (myTabStrip != null)
          myTabStrip.ContentControlChanged(this);
      }
    }

    /// <summary>
    /// True only while owned by a strip whose ActivePage is this page.
    /// </summary>
    public bool Active
    {
      get { return myTabStrip != null && myTabStrip.ActivePage == this; }
    }

    public object Tag { get; set; }

    #region Events

    public event CancelEventHandler Activating;
    public event EventHandler Activated;
    public event EventHandler Deactivated;
    public event CancelEventHandler Closing;
    public event EventHandler Closed;

    #endregion

    /// <summary>
    /// Requires the page to be in a strip, because myTabStrip is used without a null check;
    /// activation goes through the strip's ActivePage setter.
    /// </summary>
    public void PerformClick()
    {
      myTabStrip.ActivePage = this;
    }

    /// <summary>
    /// Returns false when Cancel is still true after all Activating handlers have run; with no
    /// handlers it returns true.
    /// </summary>
    internal bool BeforeActivate()
    {
      var args = new CancelEventArgs();
      if (Activating != null)
        Activating(this, args);
      return !args.Cancel;
    }

    internal void AfterActivate()
    {
      if (Activated != null)
        Activated(this, EventArgs.Empty);
    }

    internal void BeforeDeactivate()
    {
      if (Deactivated != null)
        Deactivated(this, EventArgs.Empty);
    }

    /// <summary>
    /// Asks the delegate on each call, so the answer can change over time; returns true when no
    /// delegate was given.
    /// </summary>
    public bool ShowCloseButton()
    {
      if (myShowCloseButtonDelegate == null)
        return true;

      return myShowCloseButtonDelegate();
    }

    /// <summary>
    /// Only raises Closing and reports whether it was cancelled. It removes nothing, so callers
    /// check this before calling Close.
    /// </summary>
    public bool CanClose()
    {
      var args = new CancelEventArgs();
      if (Closing != null)
        Closing(this, args);
      if (args.Cancel)
        return false;

      return true;
    }

    /// <summary>
    /// Removes the page from its strip's collection, which clears the owner, then raises Closed. It
    /// does not consult CanClose and requires the page to be in a strip.
    /// </summary>
    public void Close()
    {
      myTabStrip.Pages.Remove(this);
      if (Closed != null)
        Closed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Forces a strip refresh, for example after setting IsDisabled, whose auto-property setter
    /// notifies nobody.
    /// </summary>
    public void Update()
    {
      UpdateItem();
    }
  }
}
