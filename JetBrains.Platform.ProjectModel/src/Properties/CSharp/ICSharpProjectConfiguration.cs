/*
 * Adds the C# compiler's switches to a managed project's active configuration, each one readable
 * and writable; BaseAddress and FileAlignment are unsigned, so they cannot hold negative values.
 */
using JetBrains.ProjectModel.Properties.Managed;

namespace JetBrains.ProjectModel.Properties.CSharp
{
  /// <summary>
  /// The active configuration of a C# project.
  /// </summary>
  public interface ICSharpProjectConfiguration : IManagedProjectConfiguration
  {
    bool AllowUnsafeCode { get; set; }
    uint BaseAddress { get; set; }
    uint FileAlignment { get; set; }
    bool CheckForOverflowUnderflow { get; set; }
    bool DoesNotReferenceMSCORLIB { get; set; }
    bool GenerateDebugInformation { get; set; }
    VSCSharpLanguageVersion LanguageVersion { get; set; }
  }
}
