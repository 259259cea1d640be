// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): an XML-RPC <struct> as a table of
// member name to value; a member the struct lacks reads as null.
using System.Collections;

namespace CookComputing.XmlRpc
{
  public class XmlRpcStruct : Hashtable
  {
  }
}
