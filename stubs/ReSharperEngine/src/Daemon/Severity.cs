// Stand-in (stubs/ReSharperEngine): how serious an issue is.
namespace JetBrains.ReSharper.Daemon
{
  public enum Severity
  {
    ERROR,
    WARNING,
    SUGGESTION,
    HINT
  }
}
