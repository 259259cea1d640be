/*
 * Exposes the settings read for an mstest executable run as read-only properties. Unique is a
 * plain flag, and every string setting is marked CanBeNull, so callers must handle a missing value
 * for each one.
 */
using JetBrains.Annotations;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
  public interface IMSTestExeArguments
  {
    bool Unique { get; }

    [CanBeNull]
    string Path { get; }

    [CanBeNull]
    string ResultFile { get; }

    [CanBeNull]
    string Test { get; }

    [CanBeNull]
    string TestList { get; }

    [CanBeNull]
    string Metadata { get; }

    [CanBeNull]
    string Config { get; }

    [CanBeNull]
    string AssembliesInclude { get; }

    [CanBeNull]
    string AssembliesExclude { get; }

    [CanBeNull]
    string ExtraCommandline { get; }
  }
}
