/*
 * A Windows Forms link label that sends a left click to the LinkClicked signal and a right click
 * or context-menu message to a popup menu. The menu's caption is a snapshot of the label,
 * ContextMenu subscribers fill it, and a single Execute item is added when none do. The URI
 * constructor wires both signals to open or copy the address, the action constructor wires only
 * the click, and the text constructor wires neither. Tooltips show the ToolTip text over the whole
 * client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Anchoring = JetBrains.UI.Anchoring;
using Anchoring2D = JetBrains.UI.Anchoring2D;
using DockingLayouter = JetBrains.UI.DockingLayouter;
using EmptyPopupWindowContext = JetBrains.UI.PopupWindowManager.EmptyPopupWindowContext;
using IAnchoringRect = JetBrains.UI.IAnchoringRect;
using IPopupLayouter = JetBrains.UI.IPopupLayouter;
using IPopupWindowContextEx = JetBrains.UI.PopupWindowManager.IPopupWindowContextEx;
using WindowAnchoringRect = JetBrains.UI.WindowAnchoringRect;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Tooltips;
using JetBrains.UI.RichText;

namespace JetBrains.UI.CommonControls
{
  public class LinkLabel : System.Windows.Forms.LinkLabel, ITooltipProvider
  {
    /// <summary>
    /// Tooltip content returned by GetTooltip; null turns the tooltip off.
    /// </summary>
    [CanBeNull] public RichTextBlock ToolTip;
    /// <summary>
    /// Lifetime derived from the control itself; each context menu's lifetime is nested under it.
    /// </summary>
    private readonly Lifetime myLifetime;
    /// <summary>
    /// When null, ShowContextMenu returns at once and no menu appears.
    /// </summary>
    [CanBeNull] private readonly JetPopupMenus myJetPopupMenus;

    /// <summary>
    /// Fired with a freshly created menu just before it is shown; subscribers add the items.
    /// </summary>
    [NotNull]
    public readonly ISignal<JetPopupMenu> ContextMenu = new Signal<JetPopupMenu>("ContextMenu");

    /// <summary>
    /// Fired by a left click on the link and by menu items that execute the link.
    /// </summary>
    [NotNull]
    public readonly ISimpleSignal LinkClicked = new SimpleSignal("LinkClicked");

    /// <summary>
    /// Creates a <see cref="LinkLabel"/> and navigates to <paramref name="uri"/> when it is clicked.
    /// </summary>
    /// <param name="text">The representation of the link.</param>
    /// <param name="uri">The address.</param>
    /// <param name="opensUri">A service to open the corresponding web page.</param>
    public LinkLabel([NotNull] string text, [NotNull] Uri uri, [NotNull] OpensUri opensUri, [CanBeNull] JetPopupMenus jetPopupMenus)
      : this(text, jetPopupMenus)
    {
      // The chained text constructor has already run, so the text is validated and set before
      // these checks.
      if (uri == null)
        throw new ArgumentNullException("uri");
      if (opensUri == null)
        throw new ArgumentNullException("opensUri");

      Lifetime definedAtPerform_winFormLifetime = ((Control) this).DefineWinFormsLifetime();

      LinkClicked.Advise(definedAtPerform_winFormLifetime, () => opensUri.OpenUri(uri));
      ToolTip = uri.ToString();
      // Every menu opened on this label gets a bold Open item that fires LinkClicked, and so opens
      // the address, plus a Copy item that puts the address on the clipboard.
      ContextMenu.Advise(definedAtPerform_winFormLifetime, menu =>
        {
          menu.SetItems(
            new SimpleMenuItem(new RichText.RichText("Open in Web Browser", new TextStyle(FontStyle.Bold)), null,
              () => LinkClicked.Fire()) {Mnemonic = "O"},
            new SimpleMenuItem(new RichText.RichText("Copy Shortcut"), null, () => System.Windows.Forms.Clipboard.SetText(uri.ToString())) {Mnemonic = "t"}
            );
        });
    }

    /// <summary>
    /// Creates a <see cref="LinkLabel"/> and runs <paramref name="action"/> when it is clicked.
    /// </summary>
    /// <param name="text">The representation of the link.</param>
    /// <param name="action">The action.</param>
    public LinkLabel([NotNull] string text, [NotNull] Action action, [CanBeNull] JetPopupMenus jetPopupMenus)
      : this(text, jetPopupMenus)
    {
      if (action == null)
        throw new ArgumentNullException("action");

      Lifetime definedAtPerform_winFormLifetime = ((Control) this).DefineWinFormsLifetime();

      // The action becomes the only LinkClicked handler and no menu items are added, so a right
      // click shows the fallback Execute item.
      LinkClicked.Advise(definedAtPerform_winFormLifetime, action);
    }

    /// <summary>
    /// Creates a <see cref="LinkLabel"/> with no default behavior.
    /// </summary>
    public LinkLabel([NotNull] string text, [CanBeNull] JetPopupMenus jetPopupMenus)
    {
      if (text == null)
        throw new ArgumentNullException("text");

      myJetPopupMenus = jetPopupMenus;
      Text = text;
      AutoSize = true;
      TextAlign = ContentAlignment.MiddleLeft;
      Dock = DockStyle.Fill;

      myLifetime = this.DefineWinFormsLifetime();
    }

    /// <summary>
    /// Creates a <see cref="LinkLabel"/> and navigates to <paramref name="uri"/> when it is clicked.
    /// </summary>
    /// <param name="uri">The address.</param>
    /// <param name="opensUri">A service to open the corresponding web page.</param>
    public LinkLabel([NotNull] Uri uri, [NotNull] OpensUri opensUri, [CanBeNull] JetPopupMenus jetPopupMenus)
      : this(uri.ToString(), uri, opensUri, jetPopupMenus)
    {
    }

    public void ShowContextMenu()
    {
      if (myJetPopupMenus == null)
        return;

      // Each call defines a new lifetime under myLifetime; the layouter and the caption bitmap are
      // tied to it.
      Lifetimes.Define(myLifetime, "LinkPopupMenu", (defMenu, lifeMenu) =>
        {
          JetPopupMenu menu = myJetPopupMenus.Create();

          // The default layouter is replaced so that the menu docks around this label. The four
          // anchorings are the candidate corner placements, and the negated caption X location is
          // passed to DockingLayouter as an offset.
          menu.PopupWindowContext = IPopupWindowContextEx.OverrideLayouter(new EmptyPopupWindowContext(lifeMenu), lifeMenu, lifeLay =>
              {
                var outerLifetime = lifeLay;
                var anchoringRect = new WindowAnchoringRect(
                  lifeLay, this,
                  menu.WindowsMessageHookManager);
                var anchorings = new[]
                                   {
                                     new Anchoring2D(Anchoring.Near, Anchoring.Near),
                                     new Anchoring2D(Anchoring.Far, Anchoring.Near),
                                     new Anchoring2D(Anchoring.Near, Anchoring.Far),
                                     new Anchoring2D(Anchoring.Far, Anchoring.Far)
                                   };

                return new DockingLayouter(
                  outerLifetime, anchoringRect, anchorings, -JetPopupMenu.CaptionLocation.X, true);
              });
          menu.KeyboardAcceleration.Value = KeyboardAccelerationFlags.Mnemonics;

          // The bitmap is registered for disposal before drawing, so it is released with the menu
          // lifetime even if drawing throws.
          var image = new Bitmap(Bounds.Width, Bounds.Height);
          lifeMenu.AddDispose(image);
          DrawToBitmap(image, new Rectangle(new Point(0, 0), Bounds.Size));
          menu.Caption.Value = WindowlessControl.Create(image);

          // Subscribers fill the menu here, so the item count check below sees their items.
          ContextMenu.Fire(menu);

          // With no items from subscribers, a single bold Execute item with mnemonic X fires
          // LinkClicked.
          if (menu.ItemKeys.Count == 0)
            menu.SetItems(
              new SimpleMenuItem(new RichText.RichText("Execute", new TextStyle(FontStyle.Bold)),
                                 null,
                                 () => LinkClicked.Fire())
                {Mnemonic = "X"});

          menu.Show(JetPopupMenu.ShowWhen.NoItemsBannerIfNoEnabledItems, defMenu);
        });
    }

    /// <summary>
    /// Empty, so the base Click event is never raised; clicks are handled only through
    /// OnLinkClicked.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
    }

    /// <summary>
    /// The base handler is not called, so the Windows Forms LinkClicked event is never raised; the
    /// signal of the same name takes its place.
    /// </summary>
    protected override void OnLinkClicked(LinkLabelLinkClickedEventArgs args)
    {
      if (args.Button == MouseButtons.Right)
      {
        ShowContextMenu();
        return;
      }

      LinkClicked.Fire();
    }

    protected override void WndProc(ref Message msg)
    {
      try
      {
        var msgid = (WindowsMessages) msg.Msg;

        switch (msgid)
        {
          // Handled here and not passed to the base, so Shift+F10 and the menu key open this popup
          // menu.
          case WindowsMessages.WM_CONTEXTMENU:
            ShowContextMenu();
            break;
          default:
            base.WndProc(ref msg);
            break;
        }
      }
      catch (Exception e)
      {
        // Exceptions raised while handling a message are logged and swallowed, so they do not
        // leave the window procedure.
        Logger.LogException(e);
      }
    }

    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      // Any point inside the client area counts, and the returned area is the whole client
      // rectangle.
      if (ToolTip == null || !ClientRectangle.Contains(point))
        return null;
      return new TooltipInfo(ToolTip, ClientRectangle);
    }

  }
}
