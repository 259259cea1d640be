/*
 * Read-only view of MSpec run settings: runner location, target bitness and runtime, assembly and
 * specification filter text, and extra command-line text. Members marked CanBeNull may be null.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.MSpecSupport
{
  public interface IMSpecArguments
  {
    [CanBeNull]
    string Path { get; }
    PlatformType Bitness { get; }
    PlatformVersion RuntimeVersion { get; }
    [CanBeNull]
    string AssembliesInclude { get; }
    [CanBeNull]
    string AssembliesExclude { get; }
    [CanBeNull]
    string SpecInclude { get; }
    [CanBeNull]
    string SpecExclude { get; }
    [CanBeNull]
    string ExtraCommandline { get; }
  }
}
