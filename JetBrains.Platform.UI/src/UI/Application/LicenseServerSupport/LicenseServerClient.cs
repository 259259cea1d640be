/*
 * Talks to a licence server while keeping the server URL and ticket id in memory, and stores the
 * last answering URL and the time of the last good answer in a settings table. DetectLicenseServer
 * pings a URL and, on success, adopts it. Every other request is sent to that adopted URL. Every
 * request goes through Execute, which turns a non-OK response into an error result and stamps the
 * access time on each OK one. When the lifetime ends, a floating ticket still held is released.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.UI.Application.LicenseServerSupport
{
  /// <summary>
  /// Talks to the licence server of the floating licences through <see cref="ClientUtil"/>. The
  /// server is the one last answered (or the custom URL given); each answer it gives stamps the
  /// access time the 48-hour grace period of the licence checker counts from. A floating ticket
  /// taken is given back when the client's lifetime ends.
  /// </summary>
  public class LicenseServerClient : ILicenseServerClient
  {
    /// <summary>
    /// Settings key for the last URL that answered a ping; the parameterless DetectLicenseServer
    /// reads it back.
    /// </summary>
    private const string LICENSE_SERVER_URL = "LicenseServerUrl";
    /// <summary>
    /// Settings key for the DateTime ticks of the last OK answer, written as an invariant-culture
    /// decimal string.
    /// </summary>
    private const string LICENSE_SERVER_ACCESS_TIME = "LicenseServerAccessTime";

    [NotNull] private readonly ISettingsTable mySettingsTable;
    /// <summary>
    /// Null until a ping succeeds on this instance, because the stored URL is not loaded at
    /// construction; until then every other request fails with "No license server has been
    /// detected".
    /// </summary>
    private string myLicenseServerUrl;
    /// <summary>
    /// Set by both ticket-obtaining calls and by a confirmed check; neither release clears it.
    /// </summary>
    private string myTicketId;
    private bool myHoldsFloatingTicket;

    public LicenseServerClient([NotNull] Lifetime lifetime, [NotNull] ISettingsTable settingsTable, LicenseCheckerComponent licenseChecker, IApplicationDescriptor descriptor, IThreading invocator)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (settingsTable == null) throw new ArgumentNullException("settingsTable");
      mySettingsTable = settingsTable;
      // Runs when the lifetime ends; a permanent ticket is not released here, only a floating one
      // whose flag is still set.
      lifetime.AddAction(() =>
      {
        if (myHoldsFloatingTicket)
          ReleaseFloatingTicket();
      });
    }

    public string LicenseServerUrl
    {
      get { return myLicenseServerUrl; }
    }

    public string TicketId
    {
      get { return myTicketId; }
    }

    /// <summary>
    /// When the licence server last answered; <see cref="DateTime.MinValue"/> if it never has.
    /// </summary>
    public static DateTime GetLicenseServerAccessTime([NotNull] ISettingsTable settingsTable)
    {
      if (settingsTable == null) throw new ArgumentNullException("settingsTable");
      long ticks;
      string stored = settingsTable.GetString(LICENSE_SERVER_ACCESS_TIME, null);
      // Anything missing, unparsable or out of DateTime range gives MinValue: "abc" fails the
      // parse, and "-5" fails the range test because MinValue.Ticks is 0.
      return stored != null && long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks
        ? new DateTime(ticks)
        : DateTime.MinValue;
    }

    public LicenseServerResult DetectLicenseServer()
    {
      string url = mySettingsTable.GetString(LICENSE_SERVER_URL, null);
      if (string.IsNullOrEmpty(url))
        return LicenseServerResult.Error("The address of the license server is not known. Specify the license server URL.");
      return DetectLicenseServer(url);
    }

    public LicenseServerResult DetectLicenseServer(string serverUrl)
    {
      if (string.IsNullOrEmpty(serverUrl))
        return LicenseServerResult.Error("The license server URL is empty.");
      string url = serverUrl.TrimEnd('/');
      LicenseServerResult result = Execute(url, new PingRequest());
      if (result.Successful)
      {
        myLicenseServerUrl = url;
        // Only a successful ping changes the URL, so a failed one keeps the previous URL in memory
        // and in settings.
        mySettingsTable.SetString(LICENSE_SERVER_URL, url);
      }
      return result;
    }

    public LicenseServerResult ObtainFloatingTicket(string productFamily, int version, string edition)
    {
      var request = new ObtainTicketRequest(productFamily, version, edition);
      ObtainTicketResponse response;
      LicenseServerResult result = Execute(myLicenseServerUrl, request, out response);
      if (result.Successful)
      {
        myTicketId = response.TicketId;
        myHoldsFloatingTicket = true;
      }
      return result;
    }

    public LicenseServerResult ReleaseFloatingTicket()
    {
      if (!myHoldsFloatingTicket)
        return LicenseServerResult.Error("No floating ticket is held.");
      // The flag is cleared before the request, so even a failed release leaves no ticket counted
      // as held, and the lifetime action will not send it again.
      myHoldsFloatingTicket = false;
      return Execute(myLicenseServerUrl, new ReleaseTicketRequest(myTicketId));
    }

    public LicenseServerResult RequestPermanentActivationCode(string productFamily, string email)
    {
      return Execute(myLicenseServerUrl, new GetPermanentActivationRequest(productFamily, email));
    }

    public LicenseServerResult ObtainPermanentTicket(string productFamily, int version, string edition, string email, string activationCode)
    {
      var request = new ObtainPermanentTicketRequest(productFamily, version, edition, email, activationCode);
      ObtainPermanentTicketResponse response;
      LicenseServerResult result = Execute(myLicenseServerUrl, request, out response);
      if (result.Successful)
        myTicketId = response.TicketId;
      return result;
    }

    public LicenseServerResult ReleasePermanentTicket()
    {
      // Depends only on myTicketId, which an obtained floating ticket also sets.
      if (string.IsNullOrEmpty(myTicketId))
        return LicenseServerResult.Error("No permanent ticket is held.");
      return Execute(myLicenseServerUrl, new ReleasePermanentTicketRequest(myTicketId));
    }

    public LicenseServerResult CheckPermanentTicket(string productFamily, int version, string edition, string ticketId)
    {
      LicenseServerResult result = Execute(myLicenseServerUrl, new CheckPermanentTicketRequest(productFamily, version, edition, ticketId));
      if (result.Successful)
        myTicketId = ticketId;
      return result;
    }

    private LicenseServerResult Execute<TResponse>([CanBeNull] string url, [NotNull] AbstractRequest<TResponse> request) where TResponse : AbstractResponse
    {
      TResponse response;
      return Execute(url, request, out response);
    }

    private LicenseServerResult Execute<TResponse>([CanBeNull] string url, [NotNull] AbstractRequest<TResponse> request, out TResponse response) where TResponse : AbstractResponse
    {
      response = null;
      // A null or empty URL returns before any request is sent, and response stays null; callers
      // read response only when the result is Successful.
      if (string.IsNullOrEmpty(url))
        return LicenseServerResult.Error("No license server has been detected.");
      response = ClientUtil.ExecuteRequest(url, request);
      // The server's message becomes the error text, and the access time is left unchanged.
      if (response.ResponseCode != ResponseCode.OK)
        return LicenseServerResult.Error(response.Message);
      // Local-time ticks; GetLicenseServerAccessTime rebuilds them with new DateTime(ticks).
      mySettingsTable.SetString(LICENSE_SERVER_ACCESS_TIME, DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture));
      return LicenseServerResult.Ok(response.Message);
    }
  }
}
