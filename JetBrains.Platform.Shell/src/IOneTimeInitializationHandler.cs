namespace JetBrains.Application
{
  /// <summary>
  /// Work done once for an installation, on the first start after it.
  /// </summary>
  public interface IOneTimeInitializationHandler
  {
    void PerformOneTimeInitialization();
  }
}
