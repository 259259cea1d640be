namespace JetBrains.UI.Application.LicenseServerSupport
{
  /// <summary>
  /// The outcome of a licence server call: failures come back here with their message instead of
  /// being thrown.
  /// </summary>
  public class LicenseServerResult
  {
    public readonly bool Successful;
    public readonly string Message;

    private LicenseServerResult(bool successful, string message)
    {
      Successful = successful;
      Message = message;
    }

    public static LicenseServerResult Ok(string message)
    {
      return new LicenseServerResult(true, message);
    }

    public static LicenseServerResult Error(string message)
    {
      return new LicenseServerResult(false, message);
    }
  }
}
