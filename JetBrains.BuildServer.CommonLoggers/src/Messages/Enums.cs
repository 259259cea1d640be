using System;

namespace JetBrains.BuildServer.CommonLoggers.Messages
{
  /// <summary>
  /// Severity of a build log message.
  /// </summary>
  [Serializable]
  public enum Status
  {
    NORMAL,
    WARNING,
    ERROR,
    FAILURE,
    DEBUG
  }

  /// <summary>
  /// Status a build step sets for the build; NEEDS_ADDITIONAL_LOGS asks for the build to be
  /// looked into.
  /// </summary>
  [Serializable]
  public enum ServiceMessageBuildStatus
  {
    SUCCESS,
    FAILURE,
    NEEDS_ADDITIONAL_LOGS
  }

  /// <summary>
  /// Kind of a block in the build log: a whole project or solution, a target, a task in a target.
  /// </summary>
  [Serializable]
  public enum MessageBlockType
  {
    BUILD_CONFIGURATION,
    TARGET,
    TARGET_NODE
  }
}
