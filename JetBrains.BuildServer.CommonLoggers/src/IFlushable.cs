namespace JetBrains.BuildServer.CommonLoggers
{
  public interface IFlushable
  {
    /// <summary>
    /// Returns once everything written so far has reached the output.
    /// </summary>
    void FlushAndWait();
  }
}
