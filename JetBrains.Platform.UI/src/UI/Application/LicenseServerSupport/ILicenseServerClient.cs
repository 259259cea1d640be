/*
 * Contract for working with a license server: detect it by default or at a given URL, then
 * request, release or check floating and permanent tickets, with each call returning a
 * LicenseServerResult. The ticket calls take a product family, an integer version and an edition.
 * The permanent ticket calls also take email and activationCode arguments. LicenseServerUrl and
 * TicketId expose the current server and ticket.
 */
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using CookComputing.XmlRpc;

namespace JetBrains.UI.Application.LicenseServerSupport
{
  public interface ILicenseServerClient
  {
    LicenseServerResult DetectLicenseServer();
    LicenseServerResult DetectLicenseServer(string serverUrl);
    LicenseServerResult ObtainFloatingTicket(string productFamily, int version, string edition);
    LicenseServerResult ReleaseFloatingTicket();
    LicenseServerResult RequestPermanentActivationCode(string productFamily, string email);
    LicenseServerResult ObtainPermanentTicket(string productFamily, int version, string edition, string email, string activationCode);
    LicenseServerResult ReleasePermanentTicket();
    LicenseServerResult CheckPermanentTicket(string productFamily, int version, string edition, string ticketId);


    string LicenseServerUrl { get; }
    string TicketId { get; }
  }

  /// <summary>
  /// Response outcomes that separate success, a general error and a network error.
  /// </summary>
  public enum ResponseCode
  {
    OK,
    ERROR,
    NETWORK_ERROR
  }

}
