using System;

namespace JetBrains.Application.Progress
{
  /// <summary>
  /// The side of a progress a running task reports through: Start with the total work units, Advance by the units done, Stop at the end
  /// (also on Dispose). The task polls IsCanceled to stop early.
  /// </summary>
  public interface IProgressIndicator : IDisposable
  {
    void Start(int totalWorkUnits);

    void Advance(double units);

    void Stop();

    string TaskName { get; set; }

    string CurrentItemText { set; }

    bool IsCanceled { get; }
  }
}
