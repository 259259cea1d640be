/*
 * Handles the ShowStatistics action. On execution it fetches the application descriptor, the main
 * window and the color theme manager from the global component container. It then shows the
 * statistics form with the main window as its owner.
 */
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.Application;
using JetBrains.UI.Components.Theming;

namespace JetBrains.IDE
{
  [ActionHandler("ShowStatistics")]
  public class ShowStatistics : IActionHandler
  {
    #region IActionHandler Members

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Returning true without consulting nextUpdate keeps the action enabled in every context.
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var applicationDescriptor      = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();
      var mainWindow                  = PlatformObsoleteStatics.Instance.GetComponent<IMainWindow>();
      var colorThemeManager           = PlatformObsoleteStatics.Instance.GetComponent<JetBrains.UI.Components.Theming.IColorThemeManager>();

      var statisticsForm              = StatisticsForm.GetOrCreateInstance(applicationDescriptor, colorThemeManager);

      statisticsForm.Show(mainWindow);
    }

    #endregion
  }
}
