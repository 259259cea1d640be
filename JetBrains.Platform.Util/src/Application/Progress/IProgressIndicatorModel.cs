using JetBrains.DataFlow;

namespace JetBrains.Application.Progress
{
  /// <summary>
  /// The side of a progress a UI shows: the task and step names, the fraction done in [0, 1], whether the task runs; setting IsCanceled asks the task to stop.
  /// </summary>
  public interface IProgressIndicatorModel
  {
    IProperty<double> Fraction { get; }

    IProperty<bool> IsCanceled { get; }

    IProperty<bool> IsRunning { get; }

    IProperty<string> Name { get; }

    IProperty<string> StepName { get; }
  }
}
