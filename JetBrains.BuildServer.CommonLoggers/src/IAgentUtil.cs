namespace JetBrains.BuildServer.CommonLoggers
{
  /// <summary>
  /// What the build agent tells a build step about its build.
  /// </summary>
  public interface IAgentParameters
  {
    /// <summary>
    /// Folder the sources of the build are checked out to.
    /// </summary>
    string CheckoutDirectory { get; }

    /// <summary>
    /// A build parameter, null when it is not set.
    /// </summary>
    string GetBuildParameter(string key);
  }

  public interface IAgentUtil : IAgentParameters
  {
    /// <summary>
    /// A configuration parameter, null when it is not set.
    /// </summary>
    string GetConfigParameter(string key);

    /// <summary>
    /// A parameter of the build step's runner, null when it is not set.
    /// </summary>
    string GetRunnerParameter(string key);

    /// <summary>
    /// Folder the build step runs in.
    /// </summary>
    string WorkingDirectory { get; }
  }
}
