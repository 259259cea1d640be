using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Application.Progress
{
  public static partial class ProgressIndicatorMarshalled
  {
    /// <summary>
    /// Creates a facade proxy with the same interface as <see cref="IProgressIndicatorModel"/>, but with all methods in
    /// correct threads. For example, <see cref="IProgressIndicatorModel.Tick"/> from secondary thread won't throw error.
    /// </summary>
    [NotNull]
    public static IProgressIndicatorModel Create([NotNull] Lifetime lifetime,
                                                 [NotNull] IProgressIndicatorModel modelFree, IThreading threading)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (modelFree == null) throw new ArgumentNullException("modelFree");

      // Creation itself must run on the dispatcher's thread; only later calls through the returned
      // proxy may come from other threads.
      threading.Dispatcher.AssertAccess();

      return CreateWithoutSafeThreadCheck(lifetime, modelFree, threading);
    }
  }
}
