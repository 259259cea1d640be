/*
 * Client proxy for an XML-RPC exception service. Each remote method comes as a blocking call and a
 * Begin/End pair. All of them pass the .NET method name to the base class, which maps it to the
 * remote name from the attribute. CharismaConnector calls the Begin/End pair of HandleException
 * under its own timeout and cancellation.
 */
using System;
using CookComputing.XmlRpc;

namespace JetBrains.UI.Application.ExceptionReport.Charisma
{
  [XmlRpcUrl("http://exception-service.example/xmlrpc")]
  public class ExceptionHandlingService : XmlRpcClientProtocol
  {
    /// <summary>
    /// Sync calls and the Begin variants both use the .NET method name; the
    /// library looks up the method and its XmlRpcMethod name from the name given.
    /// </summary>
    [XmlRpcMethod("EAService.handleException")]
    public string HandleException(string input)
    {
      return (string) Invoke("HandleException", new object[] {input});
    }

    public XmlRpcAsyncResult BeginHandleException(string input, AsyncCallback callback, object asyncState)
    {
      // The service object itself is passed as the client. The returned async result is what
      // EndHandleException takes back.
      return (XmlRpcAsyncResult) BeginInvoke("HandleException", new object[] {input}, this, callback, asyncState);
    }

    public string EndHandleException(IAsyncResult ar)
    {      
      // Completes the call started by BeginHandleException and casts the reply to string.
      return (string) EndInvoke(ar);
    }

    [XmlRpcMethod("EAService.getRegisterUri")]
    public string GetRegisterUri(string product)
    {
      return (string) Invoke("GetRegisterUri", new object[] {product});
    }

    public XmlRpcAsyncResult BeginGetRegisterUri(string product, AsyncCallback callback, object asyncState)
    {
      return (XmlRpcAsyncResult) BeginInvoke("GetRegisterUri", new object[] {product}, this, callback, asyncState);
    }

    public string EndGetRegisterUri(IAsyncResult ar)
    {
      return (string) EndInvoke(ar);
    }

    [XmlRpcMethod("EAService.verifyCredentials")]
    public string VerifyCredentials(string userName, string password)
    {
      return (string) Invoke("VerifyCredentials", new object[] {userName, password});
    }

    public XmlRpcAsyncResult BeginVerifyCredentials(string userName, string password, AsyncCallback callback, object asyncState)
    {
      return (XmlRpcAsyncResult) BeginInvoke("VerifyCredentials", new object[] {userName, password}, this, callback, asyncState);
    }

    public string EndVerifyCredentials(IAsyncResult ar)
    {
      return (string) EndInvoke(ar);
    }
  }
}
