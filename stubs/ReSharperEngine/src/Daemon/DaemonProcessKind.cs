// Stand-in (stubs/ReSharperEngine): what a daemon run is for: the inspections of one file as it is shown, or the warnings that
// need the whole solution's usages (found by solution-wide analysis).
namespace JetBrains.ReSharper.Daemon
{
  public enum DaemonProcessKind
  {
    VISIBLE_DOCUMENT,
    GLOBAL_WARNINGS
  }
}
