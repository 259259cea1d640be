using System;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;

namespace JetBrains.ProjectModel.model2.Assemblies.Interfaces
{
  /// <summary>
  /// The thread that runs project model jobs (reference resolve, assembly collection), one by one.
  /// </summary>
  public interface IProjectModelUpdateThread
  {
    /// <summary>True while no job is queued or running.</summary>
    IProperty<bool> IsIdle { get; }

    void ExecuteOrQueueOrMergeUI(Lifetime lifetime, string name, Action action);
    void EnqueueJob(Lifetime lifetime, Job job);
    void ExecuteSync(Job job);
  }
}
