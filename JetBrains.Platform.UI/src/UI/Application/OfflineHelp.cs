/*
 * Finds the product's local .chm help file from the install location and product name, then either
 * opens it with the shell or reports whether it is usable. Both public checks get the path through
 * GetOfflineHelpFilePath, so they always test the same file.
 */
namespace JetBrains.UI.Application
{
  using System.Diagnostics;
  using JetBrains.Application;
  using JetBrains.Annotations;
  using JetBrains.Application.Env.Components;
  using JetBrains.Application.DataContext;
  using JetBrains.Util;


  [ShellComponent]
  public class OfflineHelp
  {
    readonly IApplicationDescriptor myProduct;
    readonly ProductSettingsLocation myProductSettingsLocation;

    public OfflineHelp(IApplicationDescriptor product, ProductSettingsLocation productSettingsLocation)
    {
      myProduct = product;
      myProductSettingsLocation = productSettingsLocation;
    }

    [NotNull]
    public FileSystemPath GetOfflineHelpFilePath()
    {
      // For a product named X, this gives the Help subfolder of the install directory joined with
      // X.chm.
      return myProductSettingsLocation.InstallDir.Directory.Combine("Help").Combine(myProduct.ProductName + ".chm");
    }

    public void ShowOfflineHelp()
    {
      FileSystemPath helpFile = GetOfflineHelpFilePath();
      if (!helpFile.ExistsFile)
      {
        MessageBox.ShowError(string.Format("The local help file is not available in this {0} installation.", myProduct.ProductName));
        return;
      }
      
      // The Process object is disposed at once; the help viewer keeps running independently.
      using (Process.Start(helpFile.FullPath)) { }
    }

    public bool IsOfflineHelpFilePresent()
    {
      var helpFile = GetOfflineHelpFilePath();

      if (!helpFile.ExistsFile)
        return false;

      // a (nearly) empty file is not a usable help file
      if (helpFile.GetFileLength() < 3)
        return false;

      // Presence needs an existing file of at least 3 bytes, which is stricter than the existence
      // check in ShowOfflineHelp.
      return true;
    }

  }
}
