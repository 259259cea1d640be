/*
 * Shows MSDN help for a keyword through the Visual Studio Help2 service, reporting priority 1 and
 * supporting only the Msdn kind. Both dependencies are lazy, so they are resolved only when
 * ShowHelp runs.
 */
using JetBrains.UI.Application;
using static JetBrains.UI.Application.HelpSystem;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using Microsoft.VisualStudio.VSHelp80;

namespace JetBrains.VsIntegration.Application
{
  public class VsShowMsdnHelp : IShowHelp
  {
    private readonly Lazy<IVsEnvironmentInformation> myVsEnvironmentInformation;
    private readonly Lazy<Help2> myVsHelp2;

    public VsShowMsdnHelp(Lazy<IVsEnvironmentInformation> vsEnvironmentInformation, Lazy<Help2>vsHelp2)
    {
      myVsEnvironmentInformation = vsEnvironmentInformation;
      myVsHelp2 = vsHelp2;
    }

    double IShowHelp.Priority
    {
      get { return 1; }
    }

    HelpKind[] IShowHelp.SupportedKinds
    {
      get { return new[] { HelpKind.Msdn }; }
    }

    bool IShowHelp.ShowHelp(string keyword, HelpKind kind)
    {
      try
      {
        var vsHelp2 = myVsHelp2.Value;

        // Major version 10 and above use the F1 keyword lookup, older versions a search. Any
        // failure is logged silently and reported as false.
        if (myVsEnvironmentInformation.Value.VsVersion4.Major >= 10)
          vsHelp2.DisplayTopicFromF1Keyword(keyword);
        else
          vsHelp2.SearchEx(null, keyword, 1);

        return true;
      }
      catch (System.Exception e)
      {
        Logger.LogExceptionSilently(e);
        return false;
      }
    }
  }
}
