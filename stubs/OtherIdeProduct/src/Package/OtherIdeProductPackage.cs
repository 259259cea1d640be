// Stand-in for the other IDE product: its Visual Studio package. Sited by the IDE, it puts the product's parts (its
// solution components: the unit-test model, sessions, runner and navigation) into the platform's environment
// in the IDE process, as the product does with its own parts. The IDE finds it by its GUID; its version is this
// assembly's.
using System;
using System.Runtime.InteropServices;
using JetBrains.Application.Parts;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.UnitTestExplorer;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.Threading;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace OtherIdeProduct
{
  [Guid("0C6E6407-13FC-4878-869A-C8B4016C57FE")]
  public class OtherIdeProductPackage : IVsPackage
  {
    public int SetSite(IServiceProvider psp)
    {
      ReentrancyGuard.Current.ExecuteOrQueue("Register the other IDE product's parts", () =>
        JetVisualStudioHost.GetOrCreateHost(psp).Environment.FullPartCatalogSet.Add(new TypesPartsCatalogue(typeof(UnitTestHost), typeof(UnitTestElementByProjectCache),
          typeof(UnitTestSessionManager), typeof(NavigationManager))));
      return 0;
    }

    public int QueryClose(out int pfCanClose)
    {
      pfCanClose = 1;
      return 0;
    }

    public int Close()
    {
      return 0;
    }

    public int GetAutomationObject(string pszPropName, out object ppDisp)
    {
      ppDisp = null;
      return unchecked((int) 0x80004001);
    }

    public int CreateTool(ref Guid rguidPersistenceSlot)
    {
      return unchecked((int) 0x80004001);
    }

    public int ResetDefaults(uint grfFlags)
    {
      return 0;
    }

    public int GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage)
    {
      return unchecked((int) 0x80004001);
    }
  }
}
