/*
 * A dialog that wraps ObtainPermanentLicenseControl in ProductBaseForm's layout and states the
 * product, edition and license server a permanent license will be requested for. A validator from
 * the given FormValidators disables the accept button while its severity is Error. The longer
 * constructor replaces the title and the description text.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.UI.Application.License;
using JetBrains.CommonControls.Validation;

namespace JetBrains.UI.src.Shell.License
{
  public class ObtainPermanentLicenseForm : ProductBaseForm
  {
    private const string DESCRIPTION_FORMAT = "Permanent license will be requested for {0} {1} edition from {2} license server\r\nTo change this use ReSharper|Help|License Information dialog";
    private const string TITLE_FORMAT = "Obtain permanent license - {0}";

    /// <summary>
    /// Valid only while InnerControl is still the ObtainPermanentLicenseControl that the
    /// constructor set.
    /// </summary>
    public string TextBoxValue
    {
      get { return ((ObtainPermanentLicenseControl)InnerControl).TextBoxValue; }
      set { ((ObtainPermanentLicenseControl)InnerControl).TextBoxValue = value; }
    }

    public ObtainPermanentLicenseForm(IApplicationDescriptor descriptor, ILicenseInformation licenseInformation, [CanBeNull] ProductEdition edition, [NotNull] FormValidators formValidators) : base(descriptor)
    {
      if (formValidators == null)
        throw new ArgumentNullException("formValidators");
      InnerControl = new ObtainPermanentLicenseControl();
      // A null edition leaves the edition slot empty. The server slot shows the custom URL only
      // when one is in use and otherwise reads auto-detected.
      LabelText = string.Format(DESCRIPTION_FORMAT, descriptor.ProductName, edition != null ? edition.DisplayName : "", licenseInformation.UseCustomLicenseServerUrl ? licenseInformation.CustomLicenseServerUrl : "auto-detected");
      Icon = descriptor.ProductIcon;
      StartPosition = FormStartPosition.CenterParent;
      ShowInTaskbar = false;

      myFormValidator = formValidators.GetOrCreate(this);
      // Relies on ProductBaseForm having found an OK button in the inner control and made it
      // AcceptButton when InnerControl was set.
      myFormValidator.SeverityChanged += ((sender, e) => ((Button)AcceptButton).Enabled = e.New != ValidatorSeverity.Error);
    }

    public ObtainPermanentLicenseForm(IApplicationDescriptor descriptor, ILicenseInformation licenseInformation, ProductEdition edition, string titleText, string actionText, [NotNull] FormValidators formValidators)
      : this(descriptor, licenseInformation, edition, formValidators)
    {
      this.Text = string.Format(TITLE_FORMAT, titleText);
      LabelText = actionText;
    }

    private readonly IFormValidator myFormValidator;
  }
}
