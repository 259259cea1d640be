/*
 * Forwards a child task's progress into a parent indicator by mapping the child's own work units
 * onto a fixed share of the parent's units, while reading cancellation from the parent and copying
 * item text and task name up to it.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Application.Progress
{
  public class SubProgressIndicator : ProgressIndicatorBase
  {
    private readonly IProgressIndicator myParentProgress;
    private readonly double myUnitsInParent;

    public SubProgressIndicator([NotNull] IProgressIndicator progressParent, double fUnitsInParentIndicator)
    {
      if (progressParent == null)
        throw new ArgumentNullException("progressParent");
      myParentProgress = progressParent;
      myUnitsInParent = fUnitsInParentIndicator;
    }

    public override void Advance(double units)
    {
      try
      {
        base.Advance(units);
        // Scales each step: with TotalWorkUnits 200 and a 50-unit share, advancing by 20 moves the
        // parent by 20*50/200 = 5; while the total is zero or negative the parent is not advanced
        // at all.
        if (TotalWorkUnits > 0)
          myParentProgress.Advance(units*myUnitsInParent/TotalWorkUnits);
      }
      catch (ProgressDiagnosticException ex)
      {
        throw new ProgressDiagnosticException("Subprogress could not advance. " + ex.Message, ex);
      }
    }

    public override string CurrentItemText
    {
      set
      {
        base.CurrentItemText = value;
        myParentProgress.CurrentItemText = value;
      }
    }

    public override bool IsCanceled
    {
      get { return myParentProgress.IsCanceled; }
    }

    public override string TaskName
    {
      get { return myParentProgress.TaskName; }
      set
      {
        base.TaskName = value;
        myParentProgress.TaskName = value;
      }
    }
  }
}
