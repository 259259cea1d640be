// Stand-in for the XML-RPC client library CookComputing.XmlRpc (not to be had here): base class of XML-RPC proxies.
// Invoke and BeginInvoke take the name of a public method of the proxy (matched exactly, else ignoring case); that
// method's XmlRpcMethod attribute gives the remote name and its return type the type the response is read as. The
// call is an HTTP POST of a <methodCall> to Url (by default the class's XmlRpcUrl).
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace CookComputing.XmlRpc
{
  public class XmlRpcClientProtocol
  {
    public XmlRpcClientProtocol()
    {
      var urlAttribute = (XmlRpcUrlAttribute) Attribute.GetCustomAttribute(GetType(), typeof (XmlRpcUrlAttribute));
      if (urlAttribute != null)
        Url = urlAttribute.Uri;
    }

    public string Url { get; set; }

    /// <summary>
    /// Null: the system's default proxy.
    /// </summary>
    public IWebProxy Proxy { get; set; }

    /// <summary>
    /// The encoding of requests; null means UTF-8.
    /// </summary>
    public Encoding XmlEncoding { get; set; }

    public object Invoke(string methodName, object[] parameters)
    {
      var method = FindMethod(GetType(), methodName);
      var request = CreateRequest();
      return Call(request, method, parameters);
    }

    public IAsyncResult BeginInvoke(string methodName, object[] parameters, object clientObj, AsyncCallback callback, object asyncState)
    {
      var method = FindMethod(clientObj.GetType(), methodName);
      var request = CreateRequest();
      var asyncResult = new XmlRpcAsyncResult(request, callback, asyncState);
      ThreadPool.QueueUserWorkItem(_ =>
        {
          object result = null;
          Exception exception = null;
          try
          {
            result = Call(request, method, parameters);
          }
          catch (Exception e)
          {
            exception = e;
          }
          asyncResult.Complete(result, exception);
        });
      return asyncResult;
    }

    /// <summary>
    /// Waits for the call, then returns its value or rethrows its failure.
    /// </summary>
    public object EndInvoke(IAsyncResult asyncResult)
    {
      var result = (XmlRpcAsyncResult) asyncResult;
      result.AsyncWaitHandle.WaitOne();
      if (result.Exception != null)
        throw result.Exception;
      return result.Result;
    }

    private static MethodInfo FindMethod(Type type, string methodName)
    {
      MethodInfo ignoringCase = null;
      foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
      {
        if (method.Name == methodName)
          return method;
        if (ignoringCase == null && string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
          ignoringCase = method;
      }
      if (ignoringCase == null)
        throw new MissingMethodException(type.FullName, methodName);
      return ignoringCase;
    }

    private WebRequest CreateRequest()
    {
      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException("The XML-RPC proxy " + GetType().FullName + " has no Url.");
      var request = WebRequest.Create(Url);
      if (Proxy != null)
        request.Proxy = Proxy;
      return request;
    }

    private object Call(WebRequest request, MethodInfo method, object[] parameters)
    {
      var methodAttribute = (XmlRpcMethodAttribute) Attribute.GetCustomAttribute(method, typeof (XmlRpcMethodAttribute));
      var remoteName = methodAttribute != null && !string.IsNullOrEmpty(methodAttribute.Method) ? methodAttribute.Method : method.Name;
      var body = XmlRpcSerializer.SerializeRequest(remoteName, parameters, XmlEncoding ?? new UTF8Encoding(false));

      request.Method = "POST";
      request.ContentType = "text/xml";
      request.ContentLength = body.Length;
      using (var requestStream = request.GetRequestStream())
        requestStream.Write(body, 0, body.Length);
      using (var response = request.GetResponse())
      using (var responseStream = response.GetResponseStream())
        return XmlRpcSerializer.DeserializeResponse(responseStream, method.ReturnType);
    }
  }
}
