/*
 * Request and response pair for the getPermanentActivationCode.action endpoint. The request adds
 * ProductFamilyId and Email, sent as productFamilyId and email next to the inherited salt and
 * identity fields. The response adds no fields to the base.
 */
namespace JetBrains.UI.Application.LicenseServerSupport {
  public class GetPermanentActivationRequest : AbstractRequest<GetPermanentActivationResponse> {
    public readonly string ProductFamilyId;
    public readonly string Email;

    public override string ActionName {
      get {
        return "getPermanentActivationCode.action";
      }
    }

    /// <summary>
    /// This constructor keeps the salt and identity values the base takes from the environment.
    /// </summary>
    public GetPermanentActivationRequest(string productFamilyId, string email) {
      ProductFamilyId = productFamilyId;
      Email = email;
    }

    public GetPermanentActivationRequest(long salt, string machineId, string hostName, string userName,
      string productFamilyId, string email) : base(salt, machineId, hostName, userName) {
      ProductFamilyId = productFamilyId;
      Email = email;
    }
  }

  /// <summary>
  /// CreateResponse finds this class only when the server's root element is named
  /// GetPermanentActivationResponse.
  /// </summary>
  public class GetPermanentActivationResponse : AbstractResponse {
    public GetPermanentActivationResponse() {
    }

    public GetPermanentActivationResponse(ResponseCode responseCode, string message, long salt)
      : base(responseCode, message, salt) {
    }

    /// <summary>
    /// Shows the code and message only; the salt is left out.
    /// </summary>
    public override string ToString() {
      return "GetPermanentActivationResponse[" + ResponseCode + ", " + Message + "]";
    }
  }
}
