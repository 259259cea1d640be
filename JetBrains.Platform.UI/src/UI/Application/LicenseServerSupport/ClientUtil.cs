/*
 * Sends a license-server request and returns a checked, typed response. ExecuteRequest<Response>
 * builds a GET URL from the request's public fields, and the private ExecuteRequest reads two
 * lines back: a signature, then the XML. VerifyResponse checks the signature against the XML's MD5
 * digest. The XML is then parsed by AbstractResponse.CreateResponse and accepted only when its
 * code is OK and its salt matches the request. Exceptions inside the try block come back as Error
 * or NetworkError responses.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.XMath;

namespace JetBrains.UI.Application.LicenseServerSupport {
  public static class ClientUtil {
    [CanBeNull]
    private static string ExecuteRequest(string url) {
      // Returns null when the signature check fails; any lines after the second are ignored.
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      HttpWebResponse response = (HttpWebResponse)request.GetResponse();
      using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
        string signature = reader.ReadLine();
        string xml = reader.ReadLine();

        if (!VerifyResponse(xml, signature)) {
          return null;
        }

        return xml;
      }
    }

    private static bool VerifyResponse(string xml, string signature) {
      // The signature must be wrapped in SIG_START and SIG_END. After both are stripped, the
      // remaining hex is raised to the public exponent modulo the public modulus.
      if (!signature.StartsWith(PublicKeys.SIG_START)) {
        return false;
      }

      signature = signature.Substring(PublicKeys.SIG_START.Length);

      if (!signature.EndsWith(PublicKeys.SIG_END)) {
        return false;
      }

      signature = signature.Substring(0, signature.Length - PublicKeys.SIG_END.Length);

      BigInteger dig = new BigInteger(signature, 16);
      BigInteger v = dig.modPow(
        new BigInteger(PublicKeys.ENCRYPTION_EXPONENT, 10),
        new BigInteger(PublicKeys.ENCRYPTION_MODULUS, 10));

      byte[] bytes = v.getBytes();

      byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(xml));

      // Only the last 16 bytes of the recovered value are compared with the digest; with 128
      // bytes, hash[0] is checked against bytes[112].
      if (bytes.Length < hash.Length) {
        return false;
      }

      for (int i = 0; i < hash.Length; i++) {
        if (hash[i] != bytes[bytes.Length - hash.Length + i]) {
          return false;
        }
      }

      return true;
    }

    [NotNull]
    public static Response ExecuteRequest<Response>(string baseUrl, AbstractRequest<Response> request)
      where Response : AbstractResponse {
      // For GetPermanentActivationRequest this gives baseUrl +
      // "/rpc/getPermanentActivationCode.action?" followed by fields such as
      // salt=...&machineId=....
      string url = baseUrl + "/rpc/" + request.ActionName + "?";

      try {
        foreach (FieldInfo field in request.GetType().GetFields()) {
          string fieldName = AbstractResponse.ConvertFieldName(field.Name);
          if (fieldName == "actionName" || fieldName == "class") {
            continue;
          }

          // The URL ends with '?' only before the first parameter, so every later one gets a
          // leading '&'.
          if (!url.EndsWith("?")) {
            url += "&";
          }

          // Values are URL-encoded with the system default encoding; a null field value throws and
          // ends in an error response.
          url += string.Format("{0}={1}", fieldName,
            UrlUtil.Encode(field.GetValue(request).ToString(), Encoding.Default));
        }

        string xml = ExecuteRequest(url);
        if (xml == null) {
          return AbstractResponse.Error<Response>("No valid response returned by license server", request.Salt);
        }

        Response response = AbstractResponse.CreateResponse<Response>(xml);

        // A non-OK code from the server, or an ERROR made by CreateResponse, is rewrapped with the
        // request's salt and a prefixed message.
        if (response.ResponseCode != ResponseCode.OK) {
          return AbstractResponse.Error<Response>("License server response: " + response.Message, request.Salt);
        }

        // Matching the echoed salt ties the response to this request.
        if (response.Salt != request.Salt) {
          return AbstractResponse.Error<Response>("Unmatched response returned by license server", request.Salt);
        }

        return response;
      } catch (WebException e) {
        return AbstractResponse.NetworkError<Response>(
          "Error occured while connecting to license server. " + ExceptionRenderer.RenderException(e).Message,
          request.Salt);
      } catch (Exception e) {
        return AbstractResponse.Error<Response>(
          "Error occured while connecting to license server. " + ExceptionRenderer.RenderException(e).Message,
          request.Salt);
      }
    }
  }
}
