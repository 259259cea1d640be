using JetBrains.Annotations;

namespace JetBrains.Application.License
{
  /// <summary>
  /// A structure intended to hold conflict  status when checking license: either it's valid and no exceptional
  /// situation, either no, and this class hold information on why? For subscribed licenses, the second
  /// scenario is valid, so this class holds the message that say for example the subscription days 
  /// for your license is over and you should use your old product version until subscription gets prolongated
  /// </summary>
  /// <remarks>
  /// <para>1. Obvious, one application instance can have only one such status. 
  /// But it may have multiple license data and multiple checkers.
  /// Potential use cases for the <see cref="LicenseData"/> may be:<br/>
  /// -reusage different licenses for different solution types<br/>
  /// -having more complex license logic, e.g.: 'upgrade' and regular</para>
  /// 
  /// <para>2. There're currently two license validity cases. 
  /// First case: there's no license or license data is invalid, license checker
  /// conflict result is empty license description. Second case: license apparently passes check,
  /// but the license is expired, so the message value holds a message like 'license expired'
  /// which expects to be displayed in some way and make user procced with actions.
  /// Factoring of this class is due to ability to pass just a single object 
  /// from one point where the license has been checked to some other point, which acts on license check 
  /// result on the basis of the result: <see cref="LicenseChecker"/> for example</para> 
  /// </remarks>
  public class LicenseCheckResult
  {
    /// <summary>
    /// Never null. Valid results keep the empty string.
    /// </summary>
    public readonly string Message = string.Empty;

    /// <summary>
    /// Default constructor as if it is a valid license
    /// </summary>
    public LicenseCheckResult()
    {
    }

    public LicenseCheckResult(string format, params object[] args)
    {
      // The format is applied at once, so a format whose placeholders do not match args throws
      // here.
      Message = string.Format(format, args);
    }

    /// <summary>
    /// LICENSE_VALID and LICENSE_EXPIRED both have an empty Message and are told apart only by
    /// reference. LicenseData.Check compares by reference, so these fields must keep pointing at
    /// the same instances.
    /// </summary>
    public static LicenseCheckResult LICENSE_VALID = new LicenseCheckResult();
    public static LicenseCheckResult LICENSE_INVALID = new LicenseCheckResult("The license key is invalid");
    public static LicenseCheckResult LICENSE_EXPIRED = new LicenseCheckResult();
  }
}
