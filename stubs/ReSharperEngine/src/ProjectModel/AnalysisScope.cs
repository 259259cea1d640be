// Stand-in (stubs/ReSharperEngine): how far the engine's analysis reaches: one file at a time, or the whole solution.
namespace JetBrains.ReSharper.ProjectModel
{
  public enum AnalysisScope
  {
    FILE,
    SOLUTION
  }
}
