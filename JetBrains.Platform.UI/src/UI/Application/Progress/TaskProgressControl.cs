/*
 * Windows Forms control that stacks a task name label, a progress bar and an item text label, each
 * driven by an observable property. Property changes are pushed straight into the child controls,
 * and FillColor recolors both labels and repaints the control's own background. The preferred size
 * takes the widest child and adds the heights of the labels and the minimum bar height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Controls;
using JetBrains.Util;

namespace JetBrains.UI.Application.Progress
{
  public class TaskProgressControl: SafeUserControl
  {
    private Label myLabelItemText;
    private Label myLabelTaskName;
    private ProgressBar myProgress;
    /// <summary>
    /// Background of the control and of both labels; a change also invalidates the control.
    /// </summary>
    public readonly IProperty<Color> FillColor = new Property<Color>("TaskProgressControl::FillColor", SystemColors.Control);

    public readonly IProperty<string> ItemText = new Property<string>("TaskProgressControl::ItemText");

    public readonly IProperty<string> TaskName = new Property<string>("TaskProgressControl::TaskItem");
    /// <summary>
    /// Fraction 0..1 mapped onto the bar's 0..1000 range.
    /// </summary>
    public readonly IProperty<double> Fraction = new Property<double>("TaskProgressControl::Value");

    /// <summary>
    /// Smallest size kept for the bar when computing the preferred size.
    /// </summary>
    private static readonly Size DimProgressMinSize = new Size(75, 12);

    public TaskProgressControl()
    {
      InitView();
    }

    void InitView()
    {
      myLabelItemText = new Label();
      myLabelTaskName = new Label();
      myProgress = new ProgressBar();
      // Layout is suspended while children are configured and added, then resumed when the
      // suspender is disposed.
      using (var lockedLayout = new LayoutSuspender(this))
      {
        // progress
        {
          myProgress.Dock = DockStyle.Fill;
          myProgress.AutoSize = true;
          myProgress.Minimum = 0;
          myProgress.Maximum = 1000;
          myProgress.TabIndex = 0;
          myProgress.TabStop = false;
          // Example: Fraction 0.37 sets the bar to 370 of 1000.
          Fraction.Change.Advise(args => { myProgress.Value = (int) (args.GetNewOrNull()*myProgress.Maximum); });
        }
        // task name
        {
          myLabelTaskName.Dock = DockStyle.Top;
          myLabelTaskName.AutoSize = true;
          myLabelTaskName.AutoEllipsis = true;
          myLabelTaskName.TabIndex = 1;
          myLabelTaskName.Text = "Please wait";
          // A null name shows as empty text.
          TaskName.Change.Advise(args => myLabelTaskName.Text = args.GetNewOrNull() ?? "");
          FillColor.Change.Advise(args => myLabelTaskName.BackColor = args.New);
        }
        // item text
        {
          myLabelItemText.Dock = DockStyle.Bottom;
          myLabelItemText.AutoSize = true;
          myLabelItemText.AutoEllipsis = true;
          myLabelItemText.TabIndex = 1;
          myLabelItemText.Text = "…";
          ItemText.Change.Advise(args => myLabelItemText.Text = args.GetNewOrNull() ?? "");
          FillColor.Change.Advise(args => myLabelItemText.BackColor = args.New);
        }
        Controls.AddRange(
          new Control[]
            {
              myProgress,
              myLabelItemText,
              myLabelTaskName
            });
        Name = "TaskProgressControl";
        // An empty proposal means no limit, so this is the natural size of the content.
        Size = GetPreferredSize(Size.Empty);
        FillColor.Change.Advise(Invalidate);
      }
      // With Opaque set, the background is not erased separately; OnPaint fills the whole client
      // area with FillColor.
      SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
      // An empty proposed size is replaced by the maximum size, both as the limit and for
      // measuring the labels.
      Size sizeLimit = proposedSize.IsEmpty ? (proposedSize = Rects.MaxSize) : proposedSize;
      var labelItemTextSize = myLabelItemText.GetPreferredSize(proposedSize);
      var labelTaskNameSize = myLabelTaskName.GetPreferredSize(proposedSize);
      // Example: labels of 120x15 and 90x15 give width max(75, 120, 90) = 120 and height 12 + 15 +
      // 15 = 42.
      var size = new Size(Math.Max(Math.Max(DimProgressMinSize.Width, labelItemTextSize.Width), labelTaskNameSize.Width), DimProgressMinSize.Height + labelItemTextSize.Height + labelTaskNameSize.Height);
      return Rects.Constrain(sizeLimit, size);
    }

    protected override void OnPaint(PaintEventArgs args)
    {
      // Only the background is painted; child controls draw themselves.
      using (var s = new SolidBrush(FillColor.Value))
        args.Graphics.FillRectangle(s, ClientRectangle);
    }
  }
}
