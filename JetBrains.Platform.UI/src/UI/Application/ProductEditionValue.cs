/*
 * Pairs a license edition with whether the license check passed, as an immutable value compared by
 * its contents. The constructor is private, so values come only from CreateLicensedValue, which
 * always marks the check as passed, or from the two shared static instances. As a result,
 * LicenseCheckFailed is the only failed value, and callers can compare against it by reference.
 */
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.UI.Application
{
  public class ProductEditionValue
  {
    [CanBeNull]
    private readonly ProductEdition myEdition;
    private readonly bool myLicenseCheckPassed;

    private ProductEditionValue([CanBeNull] ProductEdition edition, bool licenseCheckPassed)
    {
      myEdition = edition;
      myLicenseCheckPassed = licenseCheckPassed;
    }

    [CanBeNull]
    public ProductEdition Edition
    {
      get
      {
        return myEdition;
      }
    }

    /// <summary>
    /// Edition could be null, this means no licenses is applied at the moment
    /// </summary>
    public static ProductEditionValue CreateLicensedValue(ProductEdition edition)
    {
      // A null edition returns the shared LicensedNoEditions instance rather than a new object.
      if(edition == null)
        return LicensedNoEditions;
      return new ProductEditionValue(edition, true);
    }

    #region equality

    public static readonly ProductEditionValue LicenseCheckFailed = new ProductEditionValue(null, false);
    public static readonly ProductEditionValue LicensedNoEditions = new ProductEditionValue(null, true);

    public bool Equals(ProductEditionValue other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(other.myEdition, myEdition) && other.myLicenseCheckPassed.Equals(myLicenseCheckPassed);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != typeof (ProductEditionValue)) return false;
      return Equals((ProductEditionValue) obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // A null edition contributes 0, so LicenseCheckFailed hashes to 0 and LicensedNoEditions
        // hashes to 1, the hash of true.
        return ((myEdition != null ? myEdition.GetHashCode() : 0)*397) ^ myLicenseCheckPassed.GetHashCode();
      }
    }

    #endregion
  }
}
