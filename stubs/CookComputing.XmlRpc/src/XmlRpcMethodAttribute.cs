// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): the remote method name of a proxy
// method (the .NET method name is sent when the attribute gives none).
using System;

namespace CookComputing.XmlRpc
{
  [AttributeUsage(AttributeTargets.Method)]
  public class XmlRpcMethodAttribute : Attribute
  {
    public XmlRpcMethodAttribute(string method)
    {
      Method = method;
    }

    public string Method { get; private set; }
  }
}
