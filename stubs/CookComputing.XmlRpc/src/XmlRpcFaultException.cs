// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): thrown when the server answers a
// call with a <fault> (its faultCode and faultString).
using System;

namespace CookComputing.XmlRpc
{
  public class XmlRpcFaultException : Exception
  {
    public XmlRpcFaultException(int faultCode, string faultString)
      : base("Server returned a fault exception: [" + faultCode + "] " + faultString)
    {
    }
  }
}
