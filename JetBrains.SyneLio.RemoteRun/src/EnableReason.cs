using JetBrains.Annotations;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// Whether a commit may go on; when not, why (the source, who said so, is not kept). Two reasons joined with &amp; allow the commit only when
  /// both do.
  /// </summary>
  public sealed class EnableReason
  {
    public static readonly EnableReason Enable = new EnableReason(true, null);

    private readonly bool myIsEnabled;
    private readonly string myReason;

    private EnableReason(bool isEnabled, string reason)
    {
      myIsEnabled = isEnabled;
      myReason = reason;
    }

    [NotNull]
    public static EnableReason Disabled([NotNull] string reason, [CanBeNull] object source)
    {
      return new EnableReason(false, reason);
    }

    public bool IsEnabled
    {
      get { return myIsEnabled; }
    }

    [CanBeNull]
    public string Reason
    {
      get { return myReason; }
    }

    public static EnableReason operator &(EnableReason left, EnableReason right)
    {
      if (left.myIsEnabled) return right;
      if (right.myIsEnabled) return left;
      return new EnableReason(false, left.myReason + "\n" + right.myReason);
    }
  }
}
