using System;
using System.Net;
using System.Runtime.InteropServices;

namespace JetBrains.Util.DnsAPI {
  /// <summary>
  /// An IPv6 address as a DNS record holds it: 16 bytes in network order.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct IP6Address {
    public uint Dword0;
    public uint Dword1;
    public uint Dword2;
    public uint Dword3;

    public override string ToString() {
      var bytes = new byte[16];
      Buffer.BlockCopy(new[] {Dword0, Dword1, Dword2, Dword3}, 0, bytes, 0, 16);
      return new IPAddress(bytes).ToString();
    }
  }
}
