// Stand-in for the coverage product's Visual Studio package (not that product): installed in the IDE under the product's
// package GUID, it brings the product's entry for the add-in (SyneLioMediator) to the platform's host in the IDE, whose
// shell components it becomes, and takes it away on Close.
using System;
using System.Runtime.InteropServices;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.dotCover.SyneLioMediator;
using JetBrains.Threading;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace CoverageProduct
{
  [Guid("7FFD1A80-7A5A-49B2-A39B-491C750984FF")]
  public class CoverageProductPackage : IVsPackage
  {
    private LifetimeDefinition myLifetime;

    public int SetSite(IServiceProvider psp)
    {
      myLifetime = Lifetimes.Define(EternalLifetime.Instance, "CoverageProductPackage");
      // the platform's host is made and changed only under the reentrancy guard, as the platform's own packages do
      ReentrancyGuard.Current.ExecuteOrQueue("CoverageProductPackage.SetSite", () =>
        JetVisualStudioHost.GetOrCreateHost(psp).Environment.FullPartCatalogSet.Add(myLifetime.Lifetime, new TypesPartsCatalogue(typeof(SyneLioMediator))));
      return 0;
    }

    public int QueryClose(out int pfCanClose)
    {
      pfCanClose = 1;
      return 0;
    }

    public int Close()
    {
      myLifetime.Terminate();
      return 0;
    }

    public int GetAutomationObject(string pszPropName, out object ppDisp)
    {
      ppDisp = null;
      return -2147467263; // E_NOTIMPL
    }

    public int CreateTool(ref Guid rguidPersistenceSlot)
    {
      return -2147467263;
    }

    public int ResetDefaults(uint grfFlags)
    {
      return -2147467263;
    }

    public int GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage)
    {
      return -2147467263;
    }
  }
}
