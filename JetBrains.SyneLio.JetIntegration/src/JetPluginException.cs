/*
 * Exception for integration failures, with constructors for a plain message and for a format
 * string with arguments, both passed to SyneLioException.
 */
using JetBrains.SyneLio.Common.ErrorHandling;

namespace JetBrains.SyneLio.JetIntegration
{
  public class JetPluginException : SyneLioException
  {
    public JetPluginException(string message)
      : base(message)
    {
    }

    public JetPluginException(string messageFormat, params object[] args)
      : base(messageFormat, args)
    {
    }
  }
}
