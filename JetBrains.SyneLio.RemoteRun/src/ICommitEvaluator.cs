using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// Decides whether the commit may go on: EvaluateCommitLazy in full, once, when the commit starts.
  /// </summary>
  public interface ICommitEvaluator
  {
    [NotNull]
    EnableReason EvaluateCommitLazy([NotNull] ICommitParameters context);
  }
}
