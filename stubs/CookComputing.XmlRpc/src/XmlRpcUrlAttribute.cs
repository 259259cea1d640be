// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): the attribute that gives a proxy
// class its default endpoint, used when the proxy's Url is not set.
using System;

namespace CookComputing.XmlRpc
{
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
  public class XmlRpcUrlAttribute : Attribute
  {
    public XmlRpcUrlAttribute(string uri)
    {
      Uri = uri;
    }

    public string Uri { get; private set; }
  }
}
