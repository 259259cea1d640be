/*
 * Decodes a license key and checks it against a user name and company. The Base64 key is read as a
 * big integer and raised by modPow to an exponent built from the user name bytes, modulo N. The
 * result is accepted when its low 16 bits, taken modulo 65521, equal the hash of the trimmed user
 * name and company. Once accepted, the properties read bit fields out of the decoded value:
 * version, type, three packed dates, product version, customer id and edition.
 */
using System;
using JetBrains.Util.XMath;

namespace JetBrains.Application.License
{
  public class LicenseChecker
  {
    BigInteger N;
    private readonly bool myHasLicense;
    private readonly string myUsername;
    private readonly BigInteger myCode;
    private static readonly Func<string, byte[]>[] StringToByteConvertors;
    private readonly string myCompany;

    static LicenseChecker()
    {
      // The constructor tries each converter in turn, and there is only one.
      StringToByteConvertors = new Func<string, byte[]>[] {StringToBytesConverter.Old};

    }

    public LicenseChecker(BigInteger n, string username, string company, string license)
    {
      // Only non-emptiness is recorded here, and it does not depend on whether the key decodes.
      myHasLicense = license.Length > 0;
      N = n;
      // The trimmed name feeds UserHash, while the converter below is handed the untrimmed
      // argument.
      myUsername = username.Trim();
      myCompany = company;
      foreach (Func<string, byte[]> converter in StringToByteConvertors)
      {
        try
        {
          myCode = new BigInteger(Convert.FromBase64String(license));
        } catch (FormatException)
        {
          // A key that is not valid Base64 leaves the code at zero, which makes IsChecksumOK
          // false.
          myCode = BigInteger.Zero;
          continue;
        }
        byte[] bytes = converter(username);
        BigInteger encodedUserName = new BigInteger(bytes);
        // Setting the lowest bit makes the exponent odd.
        encodedUserName |= (BigInteger) 1;
        myCode = myCode.modPow(encodedUserName, N);
        // The constructor stops at the first converter that passes; otherwise the code from the
        // last attempt is kept.
        if (IsChecksumOK) return;
      }
    }

    public LicenseChecker(string publickey, string username, string company, string license) :
        this(new BigInteger(publickey, 10), username, company, license)
    {
    }

    public bool HasLicense
    {
      get { return myHasLicense; }
    }

    public bool IsChecksumOK
    {
      // The hash lies in 0..65520. For example, low bits of 0xFFF5 (65525) reduce to 4.
      get { return myCode != BigInteger.Zero && (myCode.IntValue() & 0xffff)%65521 == UserHash(); }
    }

    public int Version
    {
      get { return myCode.IntValue() >> 16; }
    }

    public int Type
    {
      get { return ((myCode >> 32).IntValue() & 0xff); }
    }

    public LicenseType LicenseType
    {
      get
      {
        try
        {
          return (LicenseType) Type;
        } catch
        {
          return LicenseType.INVALID;
        }
      }
    }

    public DateTime GenerationDate
    {
      get { return GetDateTime(40); }
    }

    public DateTime ExpirationDate
    {
      get { return GetDateTime(56); }
    }

    public DateTime SubscriptionEndDate
    {
      get { return GetDateTime(136); }
    }

    /// <summary>
    /// Reads a 16-bit packed date. For example, 31493 = (15&lt;&lt;11)|(6&lt;&lt;7)|5 gives the
    /// date 2008-06-15. Impossible dates fall back to MinValue.
    /// </summary>
    private DateTime GetDateTime(int offset)
    {
      int value = (myCode >> offset).IntValue() & 0xffff;
      if (value == 0xffff) return DateTime.MaxValue;
      if (value == 0) return DateTime.MinValue;
      try
      {
        return new DateTime(2003 + (value & 0x7f), (value >> 7) & 0xf, value >> 11);
      } catch (Exception)
      {
        return DateTime.MinValue;
      }
    }

    public int ProductVersion
    {
      get { return (myCode >> 72).IntValue() & 0xffff; }
    }

    public int CustomerId
    {
      get { return (myCode >> 88).IntValue() & 0x7fffffff; }
    }

    public int Edition
    {
      get { return (myCode >> 120).IntValue() & 0xff; }
    }

    private int UserHash()
    {
      return CalculateUserHash(myUsername, myCompany);
    }

    /// <summary>
    /// This is a rolling hash: each character is added after shifting left by 7 bits, modulo 65521.
    /// "A" gives 65, and "AB" gives 8320+66 = 8386. Because the result stays below 65521, the shift
    /// cannot overflow. Empty strings give 0.
    /// </summary>
    public static int CalculateUserHash(string userName, string companyName)
    {
      int result = 0;
      for (int i = 0; i < userName.Length; i++)
        result = ((result << 7) + userName[i])%65521;
      for (int i = 0; i < companyName.Length; i++)
        result = ((result << 7) + companyName[i])%65521;
      return result;
    }
  }
}
