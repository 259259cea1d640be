// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): the wire name of a field or
// property when its struct or class is sent or received as an XML-RPC <struct>.
using System;

namespace CookComputing.XmlRpc
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class XmlRpcMemberAttribute : Attribute
  {
    public XmlRpcMemberAttribute(string member)
    {
      Member = member;
    }

    public string Member { get; private set; }
  }
}
