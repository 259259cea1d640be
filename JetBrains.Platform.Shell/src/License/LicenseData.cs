using System;
using JetBrains.Annotations;
using JetBrains.Application.Install;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.Application.License
{
  /// <summary>
  /// A data structure which holds license numerical value and other user name and license validation-specific
  /// methods.
  /// <para/>
  /// License validity check algorithm is the followng: we check license validity by computing
  /// a hash value from user-company by <see cref="LicenseChecker.CalculateUserHash"/> call, where user/company values are those
  /// that had been entered in license input form. Afterwards, we compare the obtained value with the lowest 16 bits of the
  /// license data decrypted with <see cref="LicenseChecker"/> call.
  /// <para/>
  /// The license key given to the user is decrypted with a modular exponentiation algorithm.
  /// </summary>
  public class LicenseData : IEquatable<LicenseData>
  {
    #region constants

    private const string LICENSE = "License";
    private const string USERNAME = "Username";
    private const string COMPANY = "Company";

    private const string USER_NAME = "User Name";
    private const string LICENSE_KEY = "License Key";

    #endregion

    #region fields

    private readonly string myPublicKey;
    private string myLicenseKey;
    private string myUserName;
    private string myCompanyName;
    private readonly AcceptLicenseDelegate myAcceptLicenseDelegate;

    private LicenseCheckResult myLicenseCheckResult;

    #endregion

    #region properties from LicenseChecker

    // A little of dealing with nullable types: not nullables guarantee no one would read them while being uninitialized.
    private DateTime? myExpirationDate = null;
    /// <summary>
    /// All of these stay null until CheckValidity runs. Every path through it sets all of them
    /// together, so the casts in the getters below never meet null.
    /// </summary>
    private DateTime? myGenerationDate = null;
    private DateTime? mySubscriptionEndDate = null;
    private LicenseType? myLicenseType = null;
    private int? myProductVersion;
    private int? myCustomerId = null;
    private int? myEditionCode = null;
    #endregion

    /// <summary>
    /// Nothing is decoded here. Decoding happens on the first property read or the first Check
    /// call.
    /// </summary>
    public LicenseData(string publicKey, string licenseKey, string userName, string companyName, [CanBeNull] AcceptLicenseDelegate acceptLicenseDelegate)
    {
      myPublicKey = publicKey;
      myLicenseKey = licenseKey;
      myUserName = userName;
      myCompanyName = companyName;

      myAcceptLicenseDelegate = acceptLicenseDelegate;
    }

    public LicenseData(string publicKey, string licenseKey, string userName, string companyName)
      : this(publicKey, licenseKey, userName, companyName, null)
    {
    }

    #region Equatable

    /// <summary>
    /// Only the key, user name, company and public key count. The acceptor and cached results are
    /// ignored.
    /// </summary>
    public bool Equals(LicenseData licenseData)
    {
      if (licenseData == null)
        return false;

      if (!Equals(myPublicKey, licenseData.myPublicKey))
        return false;

      if (!Equals(myLicenseKey, licenseData.myLicenseKey))
        return false;

      if (!Equals(myUserName, licenseData.myUserName))
        return false;

      if (!Equals(myCompanyName, licenseData.myCompanyName))
        return false;

      return true;
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(this, obj))
        return true;

      return Equals(obj as LicenseData);
    }

    /// <summary>
    /// Uses the same four fields as Equals, so equal objects hash alike.
    /// </summary>
    public override int GetHashCode()
    {
      int result = myPublicKey.GetHashCode();
      result = 29 * result + LicenseKey.GetHashCode();
      result = 29 * result + UserName.GetHashCode();
      result = 29 * result + CompanyName.GetHashCode();

      return result;
    }

    #endregion

    #region Properties from license checker: LicenseType, GenerationDate, ExpirationDate, ProductVersion, CustomerId

    public LicenseType LicenseType
    {
      get
      {
        if (!myLicenseType.HasValue)
          CheckValidity();
        return (LicenseType) myLicenseType;
      }
    }

    public DateTime GenerationDate
    {
      get
      {
        if (!myGenerationDate.HasValue)
          CheckValidity();
        return (DateTime) myGenerationDate;
      }
    }

    public DateTime ExpirationDate
    {
      get
      {
        if (!myExpirationDate.HasValue)
          CheckValidity();
        return (DateTime) myExpirationDate;
      }
    }

    public DateTime SubscriptionEndDate
    {
      get
      {
        if (!mySubscriptionEndDate.HasValue)
          CheckValidity();
        return (DateTime) mySubscriptionEndDate;
      }
    }

    /// <summary>
    /// Product version, formatted as N*1000 + M (e.g. "2.1 = 2001")
    /// </summary>
    public int ProductVersion
    {
      get
      {
        if (!myProductVersion.HasValue)
          CheckValidity();
        return (int) myProductVersion;
      }
    }

    [NotNull]
    public Version ProductVersionAsVersion
    {
      get
      {
        if (!myProductVersion.HasValue)
          CheckValidity();

        // ProductVersion is stored as major*1000 + minor, so 2001 becomes 2.1.
        return new Version(ProductVersion / 1000, ProductVersion % 1000);
      }
    }

    /// <summary>
    /// Identifier of license customer.
    /// </summary>
    public int CustomerId
    {
      get
      {
        if (!myCustomerId.HasValue)
          CheckValidity();
        return (int)myCustomerId;
      }
    }

    /// <summary>
    /// The edition code, decoded by means of <see cref="ILicenseSupport.DecodeProductEdition"/>
    /// </summary>
    public int EditionCode
    {
      get
      {
        if (!myEditionCode.HasValue)
          CheckValidity();
        return (int) myEditionCode;
      }
      // Setting a value before the first read stops this getter from triggering a decode, but a
      // later CheckValidity overwrites it.
      set { myEditionCode = value; }
    }

    public bool IsEndless
    {
      // MaxValue comes from an all-ones expiration field in the key.
      get { return ExpirationDate == DateTime.MaxValue; }
    }

    /// <summary>
    /// TV data was available since some product version. Before this product version <see cref="SubscriptionEndDate"/> were always <see cref="DateTime.MinValue"/>
    /// </summary>
    public bool ContainsSubscription
    {
      // Keys that have no subscription field decode it as zero, which gives MinValue.
      get { return SubscriptionEndDate != DateTime.MinValue; }
    }

    #endregion

    /// <summary>
    /// Changing the key, user or company does not clear decoded fields or the cached check result.
    /// </summary>
    public string LicenseKey
    {
      get { return myLicenseKey; }
      set { myLicenseKey = value; }
    }

    public string UserName
    {
      get { return myUserName; }
      set { myUserName = value; }
    }

    public string CompanyName
    {
      get { return myCompanyName; }
      set { myCompanyName = value; }
    }

    /// <summary>
    /// Loads a <see cref="LicenseData"/> object from user settings.
    /// </summary>
    /// <param name="publicKey"></param>
    /// <param name="acceptor">Is used to check application-specific license validity. <see cref="AcceptLicenseDelegate"/></param>
    /// <returns></returns>
    /// <param name="settings"></param>
    [CanBeNull]
    public static LicenseData GetLicenseDataFromUserSettings(string publicKey, AcceptLicenseDelegate acceptor, ISettingsTable settings)
    {
      // The license is stored encrypted, while user name and company are plain strings. A missing
      // key or user name gives null, and a missing company becomes empty.
      string licenseKey = EncryptionUtil.GetEncryptedString(settings, LICENSE);
      string userName = settings.GetString(USERNAME);
      string companyName = settings.GetString(COMPANY);

      if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(userName))
      {
        return null;
      }

      LicenseData licenseData = new LicenseData(publicKey, licenseKey, userName, companyName ?? string.Empty, acceptor);
      return licenseData;
    }

    public static FileSystemPath GetEvaluationLicensePath(FileSystemPath installDir)
    {
      try
      {
        return installDir.Combine("EvaluationLicense.txt");
      } catch (Exception ex)
      {
        Logger.LogException(ex);
      }
      // Reached only after a failure in Combine, which has already been logged.
      return FileSystemPath.Empty;
    }

    /// <summary>
    /// Reads lines of the form "User Name: value" and "License Key: value". A later line overrides
    /// an earlier one. A read error keeps whatever was read before it. Company is always empty, so
    /// the hash comes from the user name alone. Returns null unless both values were found.
    /// </summary>
    public static LicenseData GetEvaluationLicenseDataFromFile(string publicKey, AcceptLicenseDelegate acceptor, FileSystemPath installDir)
    {
      try
      {
        FileSystemPath evalLicense = GetEvaluationLicensePath(installDir);
        if (evalLicense.ExistsFile)
        {
          string userName = null;
          string licenseKey = null;
          try
          {
            evalLicense.ReadTextStream(sr =>
              {
                while (true)
                {
                  string line = sr.ReadLine();
                  if (line == null)
                    break;
                  // A value that itself contains ':' splits into more than two parts, so that line
                  // is ignored.
                  string[] pair = line.Split(new[] {':'});
                  if (pair.Length == 2)
                  {
                    switch (pair[0])
                    {
                      case USER_NAME:
                        userName = pair[1].Trim();
                        break;
                      case LICENSE_KEY:
                        licenseKey = pair[1].Trim();
                        break;
                    }
                  }
                }
              });
          } catch
          {
          }
          if (userName != null && licenseKey != null)
          {
            LicenseData licenseData = new LicenseData(publicKey, licenseKey, userName, string.Empty, acceptor);
            return licenseData;
          }
        }
      } catch
      {
        return null;
      }
      return null;
    }

    public void SaveToUserSettings(ISettingsTable settings)
    {
      // Company is not saved, so a later load from settings returns it empty unless something else
      // stored it.
      EncryptionUtil.SetEncryptedString(settings, LICENSE, LicenseKey);
      settings.SetString(USERNAME, UserName);
    }

    public string PublicKey
    {
      get { return myPublicKey; }
    }

    public LicenseCheckResult Check()
    {
      // Caches the first result, so the acceptor runs at most once per instance.
      if (myLicenseCheckResult != null)
        return myLicenseCheckResult;
      // firstly, check license. If is invalid (time-expired or incorrectly-typed), return this directly.
      // What if it's subscription-expired? In this case it's still valid, but on the level of main sln instance
      // user can decline opening and so on.
      // In the case of this method, this is not an error condition, so we need to centralize all this
      // logic and return this information in some kind of wrapper instance.
      LicenseCheckResult licenseCheckConflict = CheckValidity();
      // The comparison is by reference, so the acceptor is consulted only for a plain valid
      // result. Expired, floating and invalid results skip it even though LICENSE_EXPIRED also has
      // an empty message.
      if (ReferenceEquals(licenseCheckConflict, LicenseCheckResult.LICENSE_VALID) && myAcceptLicenseDelegate != null)
        licenseCheckConflict = myAcceptLicenseDelegate(this);
      return myLicenseCheckResult = licenseCheckConflict;
    }

    /// <summary>
    /// Checks license validity: see the class description
    /// </summary>
    /// <returns></returns>
    private LicenseCheckResult CheckValidity()
    {
      try
      {
        int forcedCustomerId = 0;
        string licenseKey = LicenseKey;
        // A key may carry a numeric customer-id prefix ending in '-', with at least one character
        // after it. For example, "123-XYZ" checks "XYZ" and requires customer id 123. Base64 has
        // no '-', so a dash can only come from such a prefix.
        int commaIndex = licenseKey.IndexOf('-');
        if (commaIndex >= 0 && commaIndex + 1 < licenseKey.Length && Int32.TryParse(licenseKey.Substring(0, commaIndex), out forcedCustomerId))
          licenseKey = licenseKey.Substring(commaIndex + 1);
        LicenseChecker licenseChecker = new LicenseChecker(PublicKey, UserName, CompanyName, licenseKey);
        if (!licenseChecker.IsChecksumOK)
        {
          // We don't just throw exceptions here here, because license at this level can be recognized invalid. This is a normal situation.
          myExpirationDate = DateTime.MinValue;
          myGenerationDate = DateTime.MinValue;
          mySubscriptionEndDate = DateTime.MinValue;
          myProductVersion = 0;
          myCustomerId = 0;
          myEditionCode = 0;
          myLicenseType = LicenseType.INVALID;
          return LicenseCheckResult.LICENSE_INVALID;
        }

        // Here license data has been decrpyted, so we can set it up in backing fields.
        myExpirationDate = licenseChecker.ExpirationDate;
        myGenerationDate = licenseChecker.GenerationDate;
        mySubscriptionEndDate = licenseChecker.SubscriptionEndDate;
        myLicenseType = (LicenseType) licenseChecker.Type;
        myProductVersion = licenseChecker.ProductVersion;
        myCustomerId = licenseChecker.CustomerId;
        myEditionCode = licenseChecker.Edition;

        if (forcedCustomerId >= 0 && licenseChecker.CustomerId != forcedCustomerId)
          return LicenseCheckResult.LICENSE_INVALID;

        if (myLicenseType == LicenseType.FLOATING)
          return new LicenseCheckResult("Floating license can be used with license server only");

        // A key whose expiration date is today already counts as expired. The comparison uses the
        // local date.
        if (licenseChecker.ExpirationDate <= DateTime.Now.Date)
          return LicenseCheckResult.LICENSE_EXPIRED;

        return LicenseCheckResult.LICENSE_VALID;
      } catch
      {
        // Any exception while decoding is treated like a failed checksum, and the same defaults
        // are set.
        myExpirationDate = DateTime.MinValue;
        myGenerationDate = DateTime.MinValue;
        mySubscriptionEndDate = DateTime.MinValue;
        myLicenseType = LicenseType.INVALID;
        myProductVersion = 0;
        myCustomerId = 0;
        myEditionCode = 0;
        return LicenseCheckResult.LICENSE_INVALID;
      }
    }

    public ProductEdition GetEdition([NotNull] ILicenseSupport licenseSupport, IApplicationDescriptor descriptor)
    {
      return licenseSupport.DecodeProductEdition(EditionCode, descriptor);
    }

    /// <summary>
    /// Returns the result that Check should cache for a key that passed every built-in check.
    /// </summary>
    public delegate LicenseCheckResult AcceptLicenseDelegate(LicenseData data);
  }
}
