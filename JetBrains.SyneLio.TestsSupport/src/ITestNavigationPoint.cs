namespace JetBrains.SyneLio.TestsSupport
{
  /// <summary>
  /// A source location of a test, as a tests support provider returns it: its presentation text and a jump to it.
  /// </summary>
  public interface ITestNavigationPoint
  {
    string Text { get; }

    void Navigate(bool transferFocus);
  }
}
