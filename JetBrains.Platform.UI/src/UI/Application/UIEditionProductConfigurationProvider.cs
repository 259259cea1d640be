/*
 * Chooses the product's configurations from the edition the license checker currently reports, and
 * falls back to the base provider's list when the check failed.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.UI.Application
{
	[EnvironmentComponent(Sharing.Product)]
	public class UIEditionProductConfigurationProvider : EditionProductConfigurationProvider
	{
		private readonly ILicenseCheckerComponent myLicenseCheckerComponent;

		public UIEditionProductConfigurationProvider([NotNull] IApplicationDescriptor product, [NotNull] ILicenseCheckerComponent licenseCheckerComponent)
      : base(product)
    {
      myLicenseCheckerComponent = licenseCheckerComponent;
		}

		public override string[] Configurations
		{
			get
			{
        var editionValue = myLicenseCheckerComponent.ProductEditionValue.GetValue();
        // Reference comparison is enough because LicenseCheckFailed is the only failed value that
        // can exist; the failure is logged, not thrown.
        if (editionValue == ProductEditionValue.LicenseCheckFailed)
        {
          var exception = new InvalidOperationException("License check was suppressed or has failed for this product.");
          Logger.LogExceptionSilently(exception);
          return base.Configurations;
        }
        
        // Edition is null for a licensed value with no edition, and that null is passed on
        // unchanged.
        return GetConfigurationsByEdition(editionValue.Edition);
			}
		}
	}
}
