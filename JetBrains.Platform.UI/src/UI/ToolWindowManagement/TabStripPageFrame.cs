/*
 * Presents one tool window as a page in a tab strip that belongs to a parent top-level frame. When
 * the parent content supplies its tab strip control, the page is added to that strip for as long
 * as the control lives. The frame's title, icon and current control are pushed onto the page. Its
 * Visible and Active follow the parent's state combined with whether the page is the strip's
 * active page. Page closing and closed events are re-raised through this frame's Closing and
 * Closed signals, and Closing handlers may cancel the close.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows.Controls;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Wpf;
using JetBrains.Threading;

namespace JetBrains.UI.ToolWindowManagement
{
  public class TabStripPageFrame : ToolWindowFrameBase
  {
    private readonly TabStripPage myPage;
    private readonly ToolWindowFrameBase myTopLevelFrame;
    private readonly ISimpleSignal myClosed;
    private readonly ISignal<CancelEventArgs<TabStripPageFrame>> myClosing;

    public TabStripPageFrame(Lifetime lifetime, IThreading locks,
                             ToolWindowFrameBase topLevelFrame, ToolWindowContent tabStripContent)
      : base(lifetime, locks)
    {
      myPage = new TabStripPage();
      myTopLevelFrame = topLevelFrame;
      myClosed = new SimpleSignal(lifetime, "TabStripPageFrame::Closed");
      myClosing = new Signal<CancelEventArgs<TabStripPageFrame>>(lifetime, "TabStripPageFrame::Closing");

      tabStripContent.Control.ForEachValue_NotNull(
        lifetime,
        (lt, control) =>
          {
            // The content's control is expected to be a WinForms TabStripControl; any other
            // control type makes this cast throw InvalidCastException.
            var tabStrip = (TabStripControl) control.Control;
            // Each new tab strip control gets the page for that control's lifetime and loses it
            // when the control is replaced.
            lt.AddBracket(() => tabStrip.Pages.Add(myPage), () => tabStrip.Pages.Remove(myPage));

            EventHandler adjustVisibility = (sender, args) => AdjustVisibleAndActive();
            lt.AddBracket(() => tabStrip.ActivePageChanged += adjustVisibility,
                          () => tabStrip.ActivePageChanged -= adjustVisibility);
            // Recomputed at once, because the page's active state in the new strip may differ from
            // before.
            AdjustVisibleAndActive();
          });

      myTitle.Change.Advise_HasNew(lifetime, args =>
                                               {
                                                 // A null title shows as empty text on the page.
                                                 myPage.RichText = args.New ?? string.Empty;
                                               });

      myIcon.Change.Advise_HasNew(lifetime, args =>
                                              {
                                                // The page keeps at most one image: the current icon
                                                // placed on the left, or no image when the icon is
                                                // null.
                                                myPage.Images.Clear();
                                                if (args.New != null)
                                                {
                                                  myPage.Images.Add(new PresentableItemImage(args.New,
                                                                                             null,
                                                                                             ImagePlacement.LEFT));
                                                }
                                              });

      // Any change in the parent's visibility or activity re-derives this page's state.
      myTopLevelFrame.Visible.Change.Advise(lifetime, AdjustVisibleAndActive);
      myTopLevelFrame.Active.Change.Advise(lifetime, AdjustVisibleAndActive);

      CancelEventHandler pageClosing =
        (sender, args) => { // may cancel the closing of tool window
          // Closing starts as not cancelled. Any Closing subscriber that sets Cancel blocks the
          // page from closing, and that result is copied back to the page's event.
          var framesArgs = new CancelEventArgs<TabStripPageFrame>(this) {Cancel = false};
          myClosing.Fire(framesArgs);
          args.Cancel = framesArgs.Cancel;
        };
      lifetime.AddBracket(() => myPage.Closing += pageClosing, () => myPage.Closing -= pageClosing);

      EventHandler pageClosed = (sender, args) => myClosed.Fire();
      lifetime.AddBracket(() => myPage.Closed += pageClosed, () => myPage.Closed -= pageClosed);

      myCurrentControl.Change.Advise(lifetime, args =>
                                                 {
                                                   EitherControl newControl = args.GetNewOrNull();
                                                   if (newControl != null && newControl.IsAvalon)
                                                   {
                                                     // WPF content is wrapped in a Decorator that carries
                                                     // the platform resource dictionary, so the element
                                                     // can resolve those resources inside the WinForms
                                                     // host.
                                                     newControl = new Decorator
                                                                    {
                                                                      Child = newControl.Element,
                                                                      Resources =
                                                                        JetBrains.Application.PlatformObsoleteStatics.Instance.
                                                                          GetComponent<IPlatformResourceDictionary>().
                                                                          PlatformResources
                                                                    };
                                                   }
                                                   // The page holds a WinForms control: WPF elements
                                                   // are hosted in a JetElementHost, WinForms controls
                                                   // are used as they are, and a null control clears
                                                   // the page.
                                                   myPage.ContentControl = newControl == null ? null : newControl.IsAvalon ? new JetElementHost(newControl.Element) : (System.Windows.Forms.Control)newControl;
                                                 });

      // Sets the initial Visible and Active values before any change notification arrives.
      AdjustVisibleAndActive();
    }

    private void AdjustVisibleAndActive()
    {
      // Example: if the parent is visible but another tab is active, the result is false; if both
      // are true, it is true.
      Visible.Value = myTopLevelFrame.Visible.Value && myPage.Active;
      Active.Value = myTopLevelFrame.Active.Value && myPage.Active;
    }

    public override void Show(bool activate = true)
    {
      // Done first so the parent has created its control before the page's TabStrip is read.
      myTopLevelFrame.EnsureControlCreated();

      TabStrip tabStrip = myPage.TabStrip;
      // A page that is not yet in any strip cannot be shown, and the call does nothing.
      if (tabStrip == null)
        return;

      tabStrip.ActivePage = myPage;
      myTopLevelFrame.Show(activate);
    }

    public override void Close()
    {
      TabStrip tabStrip = myPage.TabStrip;
      if (tabStrip == null)
        return;
      // Removes the page and then fires Closed from here; if no strip holds the page, nothing is
      // fired.
      tabStrip.Pages.Remove(myPage);
      myClosed.Fire();
    }

    public ISimpleSignal Closed
    {
      get { return myClosed; }
    }

    public ISignal<CancelEventArgs<TabStripPageFrame>> Closing
    {
      get { return myClosing; }
    }

    public override void DumpState(IndentedTextWriter tw)
    {
      base.DumpState(tw);
      tw.WriteLine("PageTabStrip: {0}", myPage.TabStrip);
    }

    public TabStripPage Page
    {
      get { return myPage; }
    }
  }
}
