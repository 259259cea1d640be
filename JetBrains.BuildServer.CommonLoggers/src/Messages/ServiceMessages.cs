using System;

namespace JetBrains.BuildServer.CommonLoggers.Messages
{
  /// <summary>
  /// An error of the build runner itself (not of the build); it fails the build step.
  /// </summary>
  public interface IBuildRunnerErrorMessage
  {
    void RunnerErrorMessage(DateTime time, string message, string details);
  }

  public interface IBuildStatusServiceMessage
  {
    /// <summary>
    /// Sets the build's status and status text. <see cref="OldStatusText"/> in the text stands for
    /// the status text the build had before.
    /// </summary>
    void SetStatus(ServiceMessageBuildStatus status, string text);

    string OldStatusText { get; }
  }

  /// <summary>
  /// Asks the server to import an MSTest results file.
  /// </summary>
  public interface IImportMSTestsServiceMessage
  {
    void ImportReport(string path);
  }

  public interface IPublishArtifactsServiceMessage
  {
    void UploadArtifactsFromFiles(string[] files);
  }

  public interface IReportBuildNumberServiceMessage
  {
    void SetBuildNumber(string number);
  }

  public interface IReportBuildStatisticsServiceMessage
  {
    void ReportStatisticValue(string key, string value);
  }

  public interface IServiceMessageDetector
  {
    /// <summary>
    /// Whether the text holds a service message line, which must reach the output whatever the
    /// verbosity.
    /// </summary>
    bool ContainsServiceMessage(string text);
  }

  /// <summary>
  /// Closes the blocks still open when the program ends, so the build log stays well nested.
  /// </summary>
  public interface ISyneLioPendingBlockFlusher
  {
  }
}
