// Stand-in (stubs/ReSharperEngine): the engine's highlighting settings: the analysis scope. Solution-wide analysis loads only
// when the scope is the solution.
using System;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.ReSharper.ProjectModel;

namespace JetBrains.ReSharper.Daemon
{
  [SettingsKey(typeof(EnvironmentSettings), "Code inspection settings")]
  public class HighlightingSettings
  {
    [SettingsEntry(AnalysisScope.SOLUTION, "Analysis scope")]
    public readonly AnalysisScope AnalysisEnabled;
  }

  public static class HighlightingSettingsAccessor
  {
    public static readonly Expression<Func<HighlightingSettings, AnalysisScope>> AnalysisEnabled = settings => settings.AnalysisEnabled;
  }
}
