/*
 * Sets the application-wide analysis scope when the component is constructed, choosing file scope
 * if solution-wide analysis is turned off in the inspect-code settings and solution scope
 * otherwise.
 */
#region

using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.ReSharper.Daemon;
using JetBrains.ReSharper.ProjectModel;

#endregion

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class HighlightingSettingsInstaller
  {
    public HighlightingSettingsInstaller(ISettingsStore settingsStore, IInspectCodeSettings settings)
    {
      // The value is written through a transient binding on the application-wide context range.
      var store = settingsStore.BindToContextTransient(ContextRange.ApplicationWide);

      var analysisScope = settings.NoSolutionWideAnalysis
        ? AnalysisScope.FILE
        : AnalysisScope.SOLUTION;
      
      store.SetValue(HighlightingSettingsAccessor.AnalysisEnabled, analysisScope);

    }
  }
}
