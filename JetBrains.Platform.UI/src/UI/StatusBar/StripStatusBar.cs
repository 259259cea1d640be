/*
 * Places a text label and a live list of indicators into the main form's WinForms StatusStrip.
 * Init appends the label, then mirrors Indicators into IndicatorView items. Each view is inserted
 * or removed after the strip items already present, so list indices and strip indices stay in
 * step. Each IndicatorView is a ToolStripItem that forwards sizing, painting and clicks to its
 * indicator's windowless control. SubclassedStatusBar only exposes a signal for requesting a
 * status bar update.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.UI.StatusBar
{
  public class StripStatusBar
  {
    /// <summary>
    /// Spring makes the label take whatever width the strip has left over.
    /// </summary>
    readonly ToolStripStatusLabel myLabel = new ToolStripStatusLabel { Spring = true };
    readonly IListEvents<JetStatusBarIndicator> myIndicators;
    readonly IListEvents<IndicatorView> myIndicatorViews;

    public StripStatusBar(
      Lifetime lifetime)
    {
      myIndicatorViews = new ListEvents<IndicatorView>(lifetime, "StripStatusBar::IndicatorViews");
      myIndicators = new ListEvents<JetStatusBarIndicator>(lifetime, "StripStatusBar::Indicators");
    }

    public string Text
    {
      get { return myLabel.Text; }
    }

    public void ClearText()
    {
      myLabel.Text = "";
    }

    public void SetText(string text, bool emphisized)
    {
      myLabel.Text = text;
      // The font is replaced only when its bold state must change; for example, SetText("x", true)
      // on a regular font makes a bold copy, and a repeat call with true keeps that copy.
      if ((myLabel.Font.Style == FontStyle.Bold) != emphisized)
      {
        myLabel.Font = new Font(myLabel.Font, emphisized ? FontStyle.Bold : FontStyle.Regular);
      }
    }

    public IListEvents<JetStatusBarIndicator> Indicators
    {
      get { return myIndicators; }
    }

    public bool Init(Lifetime disposables, IMainWindow mainwin)
    {
      // The cast throws if the main window is not a Form.
      var form = (Form)mainwin;

      // SingleOrDefault throws when the form has several StatusStrip children; with none, false
      // reports that nothing was set up.
      var statusStrip = form.Controls.OfType<StatusStrip>().SingleOrDefault();
      if (statusStrip == null)
        return false;

      statusStrip.Items.Add(myLabel);
      // Counted after the label is added; with one item already in the strip this is 2, so view 0
      // goes to strip index 2.
      var systemItems = statusStrip.Items.Count;

      Indicators.FlowInto(disposables, myIndicatorViews, i => new IndicatorView(i));
      disposables.Add(myIndicatorViews.PushForEachItem(x => x));
      // Adding systemItems maps a view-list index to its strip index, for both insert and removal.
      myIndicatorViews.AddRemove.Advise_Add(args => statusStrip.Items.Insert(args.Index + systemItems, args.Value));
      myIndicatorViews.AddRemove.Advise_Remove(args => statusStrip.Items.RemoveAt(args.Index + systemItems));

      return true;
    }

    class IndicatorView : ToolStripItem
    {
      [NotNull] readonly JetStatusBarIndicator myIndicator;
      /// <summary>
      /// Its own lifetime, ended only in Dispose, so the control subscriptions last as long as the
      /// item.
      /// </summary>
      readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myDisposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance);

      public IndicatorView([NotNull] JetStatusBarIndicator indicator)
      {
        if (indicator == null)
          throw new ArgumentNullException("indicator");
        myIndicator = indicator;
        // For each non-null control, resize requests re-layout the parent strip and dirty
        // notifications repaint this item, both scoped to lifetimeView.
        myIndicator.WindowlessControl.ForEachValue_NotNull(myDisposables, (lifetimeView, view) =>
        {
          view.WantsResize.Advise(
            lifetimeView, () => { if (Parent != null) Parent.PerformLayout(); });
          view.GottenDirty.Advise(lifetimeView, Invalidate);
        });

        // Zero padding and margin let the control fill the item's bounds.
        Padding = Padding.Empty;
        Margin = Padding.Empty;
      }

      protected override void Dispose(bool disposing)
      {
        myDisposables.Terminate();
      }

      protected override void OnBoundsChanged()
      {
        var control = myIndicator.WindowlessControl.Value;
        if (Parent == null || control == null)
          return;

        // The control gets bounds relative to the item, at (0,0) and the item's size, measured
        // with the parent's graphics.
        using (var context = GraphicsContainer.FromControl(Parent))
          control.SetBounds(context, new Rectangle(Point.Empty, Bounds.Size));
      }

      protected override void OnPaint(PaintEventArgs e)
      {
        var control = myIndicator.WindowlessControl.Value;
        if (control != null)
          control.Paint(e.Graphics);
      }

      protected override void OnMouseUp(MouseEventArgs e)
      {
        // One click fires Click and two fire DoubleClick; other click counts are ignored.
        if (e.Clicks == 1)
          myIndicator.Click.Fire(e);
        else if (e.Clicks == 2)
          myIndicator.DoubleClick.Fire(e);
      }
                                                                             
      public override Size GetPreferredSize(Size constrainingSize)
      {
        var control = myIndicator.WindowlessControl.Value;

        // Without a parent or control the item asks for zero size.
        if (Parent == null || control == null)
          return new Size();

        using (var context = GraphicsContainer.FromControl(Parent))
          return control.GetDesiredSize(context, constrainingSize.ZerosToMaxValues());
      }
    }
  }

  [ShellComponent]
  public class SubclassedStatusBar
  {
    public readonly ISimpleSignal UpdateStatusBarRequested;

    public SubclassedStatusBar([NotNull] Lifetime lifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      UpdateStatusBarRequested = new SimpleSignal(lifetime, "SubclassedStatusBar.UpdateStatusBarRequested");
    }
  }
}
