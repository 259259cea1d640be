using System.Net;

namespace JetBrains.Application
{
  /// <summary>
  /// Receives the datagrams SocketManager reads on the ports it was added for, for as long as it
  /// wants to go on listening.
  /// </summary>
  public interface IPortListener
  {
    bool ContinueListening { get; }
    void OnBytesReceived(IPEndPoint from, byte[] data);
  }
}
