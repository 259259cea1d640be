/*
 * Contract for parsing a named plugin's command-line arguments into an IPluginArgument, which may
 * be null, plus availability and usage text.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine {
    public interface IPluginCommandLineParser {
        [CanBeNull] IPluginArgument Parse(string plugin, string[] args);
        bool Available(string plugin);
        string PluginCaption { get; }
        string Usage { get; }
    }
}
