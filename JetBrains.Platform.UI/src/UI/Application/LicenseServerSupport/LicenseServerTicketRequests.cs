namespace JetBrains.UI.Application.LicenseServerSupport {
  /// <summary>
  /// Asks the server whether it is there; answered by a <see cref="PingResponse"/>.
  /// </summary>
  public class PingRequest : AbstractRequest<PingResponse> {
    public override string ActionName {
      get {
        return "ping.action";
      }
    }
  }

  public class PingResponse : AbstractResponse {
  }

  /// <summary>
  /// Takes a ticket of the floating licence pool for this product version and edition.
  /// </summary>
  public class ObtainTicketRequest : AbstractRequest<ObtainTicketResponse> {
    public readonly string ProductFamilyId;
    public readonly int Version;
    public readonly string Edition;

    public override string ActionName {
      get {
        return "obtainTicket.action";
      }
    }

    public ObtainTicketRequest(string productFamilyId, int version, string edition) {
      ProductFamilyId = productFamilyId;
      Version = version;
      Edition = edition;
    }
  }

  public class ObtainTicketResponse : AbstractResponse {
    public readonly string TicketId;
  }

  /// <summary>
  /// Gives a floating ticket back to the pool.
  /// </summary>
  public class ReleaseTicketRequest : AbstractRequest<ReleaseTicketResponse> {
    public readonly string TicketId;

    public override string ActionName {
      get {
        return "releaseTicket.action";
      }
    }

    public ReleaseTicketRequest(string ticketId) {
      TicketId = ticketId;
    }
  }

  public class ReleaseTicketResponse : AbstractResponse {
  }

  /// <summary>
  /// Swaps the activation code mailed to the address for a permanent ticket.
  /// </summary>
  public class ObtainPermanentTicketRequest : AbstractRequest<ObtainPermanentTicketResponse> {
    public readonly string ProductFamilyId;
    public readonly int Version;
    public readonly string Edition;
    public readonly string Email;
    public readonly string ActivationCode;

    public override string ActionName {
      get {
        return "obtainPermanentTicket.action";
      }
    }

    public ObtainPermanentTicketRequest(string productFamilyId, int version, string edition, string email, string activationCode) {
      ProductFamilyId = productFamilyId;
      Version = version;
      Edition = edition;
      Email = email;
      ActivationCode = activationCode;
    }
  }

  public class ObtainPermanentTicketResponse : AbstractResponse {
    public readonly string TicketId;
  }

  /// <summary>
  /// Gives a permanent ticket back to the pool.
  /// </summary>
  public class ReleasePermanentTicketRequest : AbstractRequest<ReleasePermanentTicketResponse> {
    public readonly string TicketId;

    public override string ActionName {
      get {
        return "releasePermanentTicket.action";
      }
    }

    public ReleasePermanentTicketRequest(string ticketId) {
      TicketId = ticketId;
    }
  }

  public class ReleasePermanentTicketResponse : AbstractResponse {
  }

  /// <summary>
  /// Asks whether a permanent ticket is still valid for this product version and edition.
  /// </summary>
  public class CheckPermanentTicketRequest : AbstractRequest<CheckPermanentTicketResponse> {
    public readonly string ProductFamilyId;
    public readonly int Version;
    public readonly string Edition;
    public readonly string TicketId;

    public override string ActionName {
      get {
        return "checkPermanentTicket.action";
      }
    }

    public CheckPermanentTicketRequest(string productFamilyId, int version, string edition, string ticketId) {
      ProductFamilyId = productFamilyId;
      Version = version;
      Edition = edition;
      TicketId = ticketId;
    }
  }

  public class CheckPermanentTicketResponse : AbstractResponse {
  }
}
