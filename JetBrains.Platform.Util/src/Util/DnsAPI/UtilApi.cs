/*
 * Plain value structs for DNS record data, one per record type, with public fields. Each ToString
 * gives a one-line readable summary of the fields. Some byte fields are shown in lowercase hex,
 * and uint IPv4 addresses go through IPAddress for display.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;


#pragma warning disable 169
#pragma warning disable 1591
#pragma warning disable 1574

namespace JetBrains.Util.DnsAPI {
  #region DNS records specific types
  public struct WKSRecord {
    public uint IpAddress;
    public char Protocol;
    public byte BitMask;

    public override string ToString() {
      return string.Format("IP Address: {0} Protocol: {1} BitMask: {2}", new IPAddress(IpAddress), 
        Protocol, BitMask.ToString("x"));
    }
  }

  public struct TXTRecord {
    public uint StringCount;
    public string StringArray;

    public override string ToString() {      
      return string.Format("string count: {0} string array: {1}",
        StringCount, StringArray);      
    } 
  }

  public struct PTRRecord {
    public string HostName;

    public override string ToString() {
      return string.Format("Hostname: {0}", HostName);
    }
  }

  public struct NXTRecord {
    public string NameNext;
    public byte TypeBitMap;

    public override string ToString() {
      return string.Format("next: {0} type bitmap: {1}", NameNext, 
        TypeBitMap.ToString("x"));
    }
  }

  public struct NULLRecord {
    public uint ByteCount;
    public string Data;

    public override string ToString() {
      return string.Format("byte count: {0} data: {1}", ByteCount, Data);
    }
  }

  public struct MXRecord {
    public string Exchange;    //hostname
    public ushort Preference;  //ushort
    public ushort Pad;         //reserved

    /// <summary>
    /// Pad is left out of the text.
    /// </summary>
    public override string ToString() {
      return string.Format("exchange (preference): {0} ({1})", Exchange, Preference);
    }
  }

  public struct MINFORecord {
    public string Mailbox;
    public string ErrorsMailbox;

    public override string ToString() {
      return string.Format("mailbox: {0} error mailbox: {1}", Mailbox, ErrorsMailbox);
    }
  }

  public struct KEYRecord {
    public ushort Flags;
    public byte Protocol;
    public byte Algorithm;
    public byte Key;

    public override string ToString() {
      // Protocol and Key print in hex, while Flags and Algorithm print in decimal.
      return string.Format("flags: {0} protocol: {1} algorithm: {2} key: {3}",
        Flags, Protocol.ToString("x"), Algorithm, Key.ToString("x"));
    }
  }

  public struct ARecord {
    public uint Address;

    public override string ToString() {
      // Same conversion as WKSRecord: the uint's memory-order bytes become the dotted address.
      return string.Format("ip address: {0}", new IPAddress(Address));
    }
  }

  public struct AAAARecord {
    public IP6Address Address;

    public override string ToString() {
      // Formatting is left to IP6Address's own ToString.
      return string.Format("Address: {0}", Address.ToString());
    }
  }

  public struct ATMARecord {
    public byte AddressType;
    public string Address;

    public override string ToString() {
      return string.Format("address type: {0} address: {1}",
        AddressType.ToString("x"), Address);
    }
  }
  #endregion
}
