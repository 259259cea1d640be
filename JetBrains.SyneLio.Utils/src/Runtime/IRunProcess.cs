namespace JetBrains.SyneLio.Utils.Runtime
{
  /// <summary>
  /// What to start: the executable, its arguments (unquoted) and extra environment variables.
  /// </summary>
  public interface IRunProcess
  {
    string Executable { get; }
    string[] Arguments { get; }
    EnvironmentArg[] AddtitionalEnvironment { get; }
  }
}
