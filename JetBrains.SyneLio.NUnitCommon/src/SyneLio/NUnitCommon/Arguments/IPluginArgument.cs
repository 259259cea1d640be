/*
 * Read-only contracts for one plugin's name and XML arguments, and for a whole test run's
 * settings: halt and exit-code options, the plugin list, lookup by name, and cloning into the
 * concrete argument classes.
 */
using System.Xml;

namespace JetBrains.SyneLio.NUnitCommon.Arguments
{
    public interface IPluginArgument
    {
        string PluginName { get;  }
        XmlElement Arguments { get;  }
        bool AllreadyLoaded { get;  }
        PluginArgument Clone();
        bool EqualName(string name);
    }

    public interface ITestRunArguments : IPlatfromTypeInfo
    {
        IPluginArgument[] Plugins { get;  }
        bool HaltOnError { get;  }
        bool HaltOnFirstFailure { get;  }
        bool HaltOnFailureAtEnd { get;  }
        bool ReturnZeroExitCode { get;  }
        string ReturnExitCodeToFile { get;  }
        IPluginArgument GetPlugin(string name);
        TestRunArguments Clone();
    }
}
