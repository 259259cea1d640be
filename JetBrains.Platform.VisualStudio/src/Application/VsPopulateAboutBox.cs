/*
 * Shows the Visual Studio version, plus any root suffix, in the about box each time the box is
 * populated, both as a label and as clipboard text.
 */
using System.Runtime.InteropServices;
using JetBrains.DataFlow;
using JetBrains.UI.About;
using JetBrains.UI.Controls;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Application
{
  internal sealed class VsPopulateAboutBox
  {
    /// <summary>
    /// Without an about box, nothing is subscribed.
    /// </summary>
    public VsPopulateAboutBox(Lifetime lifetime, [Optional] AboutBox aboutBox, IVsEnvironmentInformation vsEnvironmentInformation)
    {
      if (aboutBox != null) 
        aboutBox.Populate.Advise(lifetime, args =>
        {
          // ToString(4) keeps all four version components, major.minor.build.revision.
          var presentationText = "Visual Studio " + vsEnvironmentInformation.VsVersion4.ToString(4);
          if (!vsEnvironmentInformation.VsRootSuffix.IsEmpty())
            presentationText += ", Root Suffix " + vsEnvironmentInformation.VsRootSuffix;
          presentationText += ".";
          var label = new RichTextLabel(new RichText("Running in " + presentationText));
          args.AddControl(label);
          // The clipboard receives the text without the "Running in " prefix.
          args.AddClipboardData(presentationText);
        });
    }
  }
}
