namespace JetBrains.Application.DataContext
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Threading;

  /// <summary>
  /// A rule for a value that is ambient in the current selection's context and can only be read on
  /// the main thread (the host's selection and window services live there): asked on another
  /// thread, the rule has the main thread's dispatcher compute the value and waits for it.
  /// </summary>
  public class AmbientSelectionMainThreadDataRule<TValue> : AmbientSelectionDataRule<TValue> where TValue : class
  {
    public AmbientSelectionMainThreadDataRule([NotNull] string name, [NotNull] DataConstant<TValue> dataconstant, [NotNull] IThreading threading, [NotNull] Func<IDataContext, TValue> FTryEvaluate)
      : base(name, dataconstant, context => EvaluateOnMainThread(threading, context, FTryEvaluate))
    {
    }

    private static TValue EvaluateOnMainThread([NotNull] IThreading threading, IDataContext context, [NotNull] Func<IDataContext, TValue> FTryEvaluate)
    {
      if (threading.Dispatcher.CheckAccess())
        return FTryEvaluate(context);

      TValue value = null;
      threading.Dispatcher.Invoke("AmbientSelectionMainThreadDataRule.Evaluate", () => value = FTryEvaluate(context));
      return value;
    }
  }
}
