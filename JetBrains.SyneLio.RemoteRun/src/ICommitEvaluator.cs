using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// Decides whether the commit may go on: EvaluateCommit cheaply, as the dialog changes; EvaluateCommitLazy in full, once,
  /// when the commit starts.
  /// </summary>
  public interface ICommitEvaluator
  {
    [NotNull]
    EnableReason EvaluateCommit([NotNull] ICommitParameters context);

    [NotNull]
    EnableReason EvaluateCommitLazy([NotNull] ICommitParameters context);
  }
}
