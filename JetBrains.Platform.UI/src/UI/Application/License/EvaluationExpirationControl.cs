/*
 * Shows an evaluation-expiration notice as HTML in a JetWebBrowser: the product name, the days
 * left and a feedback link, above Purchase, Enter License and Continue Evaluation buttons. The
 * control grows its height whenever the browser reports a new desired size. Links whose host
 * contains a fixed substring open through UIApplication instead of inside the embedded browser.
 */
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.UI.Application.License
{
    public partial class EvaluationExpirationControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Placeholders: {0} is the product name (used twice), {1} is the remaining-days text, and
        /// {2} is the feedback form URL.
        /// </summary>
        private static readonly string TEXT = @"<p>You are using the trial copy of {0}, and evaluation period will expire in <em>{1}</em></p>
<ul>
   <li>If you already received your License Key, please click the <strong>Enter License</strong> button</li>
   <li>If you wish to purchase {0}, please click the <strong>Purchase</strong> button</li>
</ul>

<p>If you have any technical questions, questions about licensing or purchasing, please use the <a href=""{2}"">Feedback Form</a></p>";

        [NotNull] private readonly ILicenseCheckerComponent myLicenseCheckerComponent;
        private readonly UIApplication myUiApplication;

        public EvaluationExpirationControl(int daysLeft, 
            [System.Runtime.InteropServices.Optional, CanBeNull] ILicenseCheckerComponent licenseCheckerComponent,
            [NotNull] IApplicationDescriptor applicationDescriptor)
        {
            if (applicationDescriptor == null) throw new System.ArgumentNullException("applicationDescriptor");
            myLicenseCheckerComponent = licenseCheckerComponent;
            InitializeComponent();
            myEnterLicenseButton.Click += OnEnterLicenseClick;
            Text = WindowUtil.PrependCaptionWithProductName("Evaluation Expiration", applicationDescriptor);
            myWebBrowser.DesiredSizeChanged += (sender, args) =>
            {
                System.Drawing.Size desiredSize = myWebBrowser.DesiredSize;
                System.Drawing.Size size = myWebBrowser.Size;
                // Adjusts height by the gap between desired and current browser height. For
                // example, desired 200 with browser 146 turns a 175-high control into 229. The
                // browser is anchored on all sides, so it grows with the control.
                Height = Height + desiredSize.Height - size.Height;
            };
            myWebBrowser.BrowserNavigating += OnBrowserNavigating;

            string productName = applicationDescriptor.ProductName;
            // Singular only for exactly one day; 0 gives "0 days".
            string days = daysLeft == 1 ? "1 day" : $"{daysLeft} days";
            string submitFeedbackUriString = GetSubmitFeedbackUriString(licenseCheckerComponent);
            myWebBrowser.BrowserText = string.Format(TEXT, productName, days, submitFeedbackUriString);
        }

        [NotNull]
        private static string GetSubmitFeedbackUriString([CanBeNull] ILicenseCheckerComponent licenseCheckerComponent)
        {
            string defaultUrl = "http://...";
            // Without a license checker, the link falls back to a fixed default URL.
            if (licenseCheckerComponent == null) return defaultUrl;
            return licenseCheckerComponent.GetSubmitFeedbackUrl();
        }

        private void OnEnterLicenseClick(object sender, System.EventArgs e)
        {
            // Closes the parent form with Cancel only when a checker exists and ShowLicense
            // returns true. This is the same result as Continue Evaluation.
            if (myLicenseCheckerComponent == null || !myLicenseCheckerComponent.ShowLicense()) return;
            System.Windows.Forms.Form parentForm = FindForm();
            if (parentForm != null)
                parentForm.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }

        protected void OnBrowserNavigating(object sender, 
            System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            // Hosts without the substring navigate normally inside the browser. Matching hosts are
            // opened externally, and the in-place navigation is cancelled.
            if (e.Url.Host.IndexOf("jetbrains", System.StringComparison.OrdinalIgnoreCase) < 0)
                return;

            UIApplication uiApplication = PlatformObsoleteStatics.Instance.GetComponent<UIApplication>();
            uiApplication.OpenUri(e.Url);
            e.Cancel = true;
        }
    }
}
