/*
 * Shows the product's About dialog modally. The AboutBox component only stores its injected
 * dependencies in its constructor; the license checker and main window are optional, so they may
 * be null. Show creates a nested lifetime and passes it, all the dependencies and the Populate
 * signal to an AboutBoxView. PopulateEventArgs gives signal subscribers two callbacks, one to add
 * controls to the dialog and one to add text to its clipboard data. AboutBoxActionHandler labels
 * the menu item and calls Show on the shared component.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.PluginSupport;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.Util;


namespace JetBrains.UI.About
{
  [ShellComponent]
  public class AboutBox
  {
    private readonly Lifetime myLifetime;
    [CanBeNull] private readonly IMainWindow myAppMainWindow;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly FontsManager myFontsManager;
    [CanBeNull] private readonly ILicenseCheckerComponent myLicenseCheckerComponent;
    private readonly ProductConfigurations myProductConfigurations;
    private readonly PluginsDirectory myPluginsDirectory;

    // Can be hooked by bundle loader/plugin
    public readonly ISignal<PopulateEventArgs> Populate =
      new Signal<PopulateEventArgs>("Populate");

    public AboutBox(Lifetime lifetime,
      IApplicationDescriptor applicationDescriptor,
      FontsManager fontsManager,
      [Optional] ILicenseCheckerComponent licenseCheckerComponent,
      ProductConfigurations productConfigurations,
      [Optional] IMainWindow appMainWindow,
      PluginsDirectory pluginsDirectory)
    {
      myLifetime = lifetime;
      myProductConfigurations = productConfigurations;
      myLicenseCheckerComponent = licenseCheckerComponent;
      myFontsManager = fontsManager;
      myApplicationDescriptor = applicationDescriptor;
      myAppMainWindow = appMainWindow;
      myPluginsDirectory = pluginsDirectory;
    }

    public void Show()
    {
      // The view gets a lifetime nested under the component's lifetime rather than the component's
      // lifetime itself.
      var lifetime = Lifetimes.Define(myLifetime);
      var form = new AboutBoxView(lifetime, myAppMainWindow, myApplicationDescriptor, myFontsManager,
        myLicenseCheckerComponent, myProductConfigurations, myPluginsDirectory, Populate);
      // ShowDialog is modal: it blocks until the dialog is closed.
      form.ShowDialog();
    }

    /// <summary>
    /// Wraps two callbacks supplied by the view, so Populate subscribers can extend the dialog
    /// without knowing its layout.
    /// </summary>
    public class PopulateEventArgs : EventArgs
    {

      private readonly Action<Control> myFAddControl;
      private readonly Action<string> myFAddData;

      public PopulateEventArgs(Action<Control> FAddControl, Action<string> FAddData)
      {
        myFAddControl = FAddControl;
        myFAddData = FAddData;
      }

      /// <summary>
      /// Rejects null before forwarding, so the view's callback never receives null.
      /// </summary>
      public void AddClipboardData([NotNull] string data)
      {
        if (data == null) throw new ArgumentNullException("data");
        myFAddData(data);
      }

      /// <summary>
      /// Rejects null before forwarding, so the view's callback never receives null.
      /// </summary>
      public void AddControl([NotNull] Control control)
      {
        if (control == null) throw new ArgumentNullException("control");
        myFAddControl(control);
      }
    }
  }

  [ActionHandler]
  public class AboutBoxActionHandler : IActionHandler
  {

    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // The label is rebuilt on every update, so the product name is read from the descriptor each
      // time the presentation refreshes.
      presentation.Text = "About " + CompanyInfo.Name + " " + PlatformObsoleteStatics.Instance
          .GetComponent<IApplicationDescriptor>().ProductName + "...";
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent<AboutBox>().Show();
    }
  }
}
