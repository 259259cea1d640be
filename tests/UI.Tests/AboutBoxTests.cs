using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.License;
using JetBrains.UI.About;
using JetBrains.UI.Application;
using JetBrains.UI.Application.License;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// The about box opens through its action handler in the composed test product and shows the product and the
  /// licence state the checker gives.
  /// </summary>
  public class AboutBoxTests
  {
    [Fact]
    public void AboutBoxActionOpensTheBoxWithProductAndLicence()
    {
      // The checks run on what the product gives back, after the environment has stopped.
      var shown = TestProduct.InProduct(container =>
      {
        string title = null;
        var texts = new List<string>();
        // The box is modal: a timer of the dialog's message loop reads the open box and closes it.
        using (var timer = new Timer {Interval = 100})
        {
          timer.Tick += (_, __) =>
          {
            var form = Application.OpenForms.OfType<AboutBoxView>().FirstOrDefault();
            if (form == null)
              return;
            timer.Stop();
            title = form.Text;
            Collect(form, texts);
            form.Close();
          };
          timer.Start();
          ((IActionHandler) new AboutBoxActionHandler()).Execute(null, null);
        }
        return new {title, texts, descriptor = container.GetComponent<IApplicationDescriptor>(),
          licence = container.GetComponent<ILicenseCheckerComponent>().LicenseInformation.Value};
      });

      Assert.NotNull(shown);
      Assert.Equal("About " + CompanyInfo.Name + " " + shown.descriptor.ProductName, shown.title);
      Assert.Contains(shown.texts, text => text.Contains(shown.descriptor.ProductFullName));
      // No key exists: the box shows what the checker gives, and that names no licence holder.
      Assert.DoesNotContain(shown.licence.LicenseMode, new[] {LicenseMode.LOCAL, LicenseMode.FLOATING, LicenseMode.PERMANENT_TICKET});
      Assert.Contains(shown.licence.GetValidLicensePresentation(), shown.texts);
      Assert.Contains("No custom plugins installed", shown.texts);
      Assert.Contains("Close", shown.texts);
    }

    // Only what is seen: visible controls that got a size.
    private static void Collect(Control control, List<string> texts)
    {
      if (!control.Visible || control.Width == 0 || control.Height == 0)
        return;
      texts.Add(control.Text);
      foreach (Control child in control.Controls)
        Collect(child, texts);
    }
  }
}
