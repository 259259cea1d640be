using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;

namespace JetBrains.SyneLio.Utils.ProgressIndicator
{
  /// <summary>
  /// The add-in's steps over the platform's progress indicators.
  /// </summary>
  public static class ProgressIndicatorEx
  {
    /// <summary>
    /// Throws if the process was cancelled, else starts the task with its units; disposing stops it.
    /// </summary>
    [NotNull]
    public static IDisposable StartWithCheckForInterrupt([NotNull] this IProgressIndicator progress, int totalWorkUnits, [NotNull] string taskName)
    {
      progress.CheckForInterrupt();
      progress.Start(totalWorkUnits, taskName);
      return Disposable.CreateAction(progress.Stop);
    }

    /// <summary>
    /// Shows the current step.
    /// </summary>
    public static void SetCurrentItemText([NotNull] this IProgressIndicator progress, [NotNull] string text)
    {
      progress.CurrentItemText = text;
    }

    [NotNull]
    public static IProgressIndicator SubProgress([NotNull] this IProgressIndicator progress)
    {
      return progress.CreateSubProgress();
    }

    [NotNull]
    public static IProgressIndicator SubProgress([NotNull] this IProgressIndicator progress, double unitsInParent)
    {
      return progress.CreateSubProgress(unitsInParent);
    }
  }
}
