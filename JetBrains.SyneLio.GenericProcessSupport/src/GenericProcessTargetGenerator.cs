/*
 * Turns generic process arguments into a runnable process description. It splits the extra command
 * line into one argument per non-empty line, then resolves the executable path. If no file exists
 * at that path it throws. Otherwise it builds a GenericProcess carrying the chosen bitness and
 * runtime.
 */
using System;
using System.Collections;
using System.IO;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using log4net;

namespace JetBrains.SyneLio.GenericProcessSupport
{
  [ComponentImplementation]
  public class GenericProcessTargetGenerator
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly IAgentUtil myAgent;
    
    public GenericProcessTargetGenerator(IAgentUtil agent)
    {
      myAgent = agent;
    }
  
    [NotNull]
    public IProcessTestRunner GenerateTargetContent([NotNull] IGenericProcessArguments argz)
    {
      var additionalArguments = Split("\r\n",argz.Commandline);

      // A relative Path is resolved against the checkout directory.
      var executablePath = FileUtil.MakeFullPath(argz.Path, myAgent.CheckoutDirectory);
      LOG.DebugFormat("Will start process from path: {0}", executablePath);

      // A missing file is reported by exception rather than a null result, matching the NotNull
      // contract.
      if (!File.Exists(executablePath))
      {
        throw new CommandLineParseException("Failed to find executable file at " + executablePath);
      }

      LOG.DebugFormat("Selected Generic Process runtime: {0}, {1}", argz.Bitness, argz.RuntimeVersion);

      return new GenericProcess(argz.Bitness, argz.RuntimeVersion, executablePath, additionalArguments);
    }

    [NotNull]
    private static string[] Split(string pattern, [CanBeNull] string data)
    {
      // A null command line gives an empty argument array.
      if (data == null) return new string[0];
      var result = new ArrayList();
      // Each character of the pattern is a separate separator. For example, "-x\r\n -y " splits
      // into "-x", "" and " -y ". The empty piece is dropped and the others are trimmed, giving
      // ["-x", "-y"]. Spaces inside a line are not split, so each line stays one argument.
      foreach (string s in data.Split(pattern.ToCharArray()))
      {
          var trimmed = s.Trim();
          if (StringUtil.IsNullOrEmpty(trimmed)) continue;
          result.Add(trimmed);
      }
      return (string[])result.ToArray(typeof (string));
    }
  }
}
