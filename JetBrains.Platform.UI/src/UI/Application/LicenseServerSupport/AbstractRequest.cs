/*
 * Base for license-server requests: field initializers take the salt from the tick count and the
 * identity from the current user, domain and machine, unless the four-argument constructor
 * supplies them. ActionName names the server endpoint.
 */
using System;

namespace JetBrains.UI.Application.LicenseServerSupport
{
  public abstract class AbstractRequest<Response> where Response : AbstractResponse
  {
    /// <summary>
    /// ClientUtil rejects any response whose echoed salt differs from this value.
    /// </summary>
    public readonly long Salt = Environment.TickCount;
    public readonly string MachineId = Environment.UserName + "@" + Environment.UserDomainName;
    public readonly string HostName = Environment.MachineName;
    public readonly string UserName = Environment.UserName;

    public abstract string ActionName { get; }

    protected AbstractRequest()
    {
    }

    protected AbstractRequest(long salt, string machineId, string hostName, string userName)
    {
      Salt = salt;
      MachineId = machineId;
      HostName = hostName;
      UserName = userName;
    }
  }
}
