/*
 * Turns MSpec settings into a process description for mspec.exe. GenerateTargetContent first
 * builds the argument list. That step splits the filter texts, resolves assembly wildcards and
 * fails when nothing matches. It then resolves the runner path against the agent checkout
 * directory, appending mspec.exe when the path names a directory and failing when no file exists
 * there. Both failures throw CommandLineParseException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.SyneLio.MSpecSupport
{
  [ComponentImplementation]
  public class MSpecTargetGenerator
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly IAgentUtil myAgent;
    private readonly IDirecrotyWildcardResolver myResolver;

    public MSpecTargetGenerator(IAgentUtil agent, IDirecrotyWildcardResolver resolver)
    {
      myAgent = agent;
      myResolver = resolver;
    }


    [NotNull]
    public IProcessTestRunner GenerateTargetContent([NotNull]IMSpecArguments argz)
    {
      // Arguments are built before the path is checked, so a missing-assemblies error is reported
      // ahead of a missing mspec.exe.
      var mspecArgz = GenerateMSpecCommand(argz);
      string mSpecPath = FileUtil.MakeFullPath(argz.Path, myAgent.CheckoutDirectory);
      LOG.DebugFormat("Configured mspec path: {0}", mSpecPath);
      // For example, a path resolving to an existing directory tools/mspec becomes
      // tools/mspec/mspec.exe, while a path to the file itself is used as is.
      if (Directory.Exists(mSpecPath))
        mSpecPath = Path.Combine(mSpecPath, "mspec.exe");
      if (!File.Exists(mSpecPath))
        throw new CommandLineParseException("Failed to find mspec.exe at " + mSpecPath);

      LOG.DebugFormat("Selected mspec runtime: {0}, {1}", argz.Bitness, argz.RuntimeVersion);
      
      return new MSpecProcess(argz.Bitness, argz.RuntimeVersion, mSpecPath, mspecArgz);
    }

    [NotNull]
    private static String[] Split(String pattern, [CanBeNull] String data)
    {
      if (data == null)
        return new String[0];


      var result = new ArrayList();

      // Each character of pattern is its own separator, so "\r\n," splits on CR, LF or comma. For
      // example, "a.dll,\r\n b.dll" yields a.dll and b.dll, with the empty pieces between
      // separators dropped after trimming.
      foreach (var s in data.Split(pattern.ToCharArray()))
      {
        var val = s.Trim();
        if (StringUtil.IsNullOrEmpty(val))
          continue;

        result.Add(val);
      }

      return (String[]) result.ToArray(typeof (String));
    }

    [NotNull]
    private String[] GenerateMSpecCommand(IMSpecArguments mspecArgz)
    {
      var assembliesToTest = Split("\r\n,", mspecArgz.AssembliesInclude);
      var assembliesToExclude = Split("\r\n,", mspecArgz.AssembliesExclude);
      var specsToInclude = Split("\r\n,", mspecArgz.SpecInclude);
      var specsToExclude = Split("\r\n,", mspecArgz.SpecExclude);

      // Include and exclude patterns go to the resolver together; the returned paths become the
      // trailing positional arguments.
      var found = myResolver.FindFiles(assembliesToTest, assembliesToExclude);
      if (LOG.IsDebugEnabled)
      {
        LOG.DebugFormat("Assemblies to run test on: {0}", String.Join(", ", found));
      }

      if (found.Length == 0)
        throw new CommandLineParseException("No assemblies found to run tests");

      // Argument order: filters, then --synelio, then user extras, with the assemblies last as
      // positional arguments.
      var result = new ArrayList();
      // For example, spec include text "A\nB" becomes the two arguments --include and A,B.
      if (specsToInclude.Length > 0)
      {
        result.Add("--include");
        result.Add(String.Join(",", specsToInclude));
      }

      if (specsToExclude.Length > 0)
      {
        result.Add("--exclude");
        result.Add(String.Join(",", specsToExclude));
      }

      result.Add("--synelio");

      var extraCommandLine = mspecArgz.ExtraCommandline;
      if (!StringUtil.IsNullOrEmpty(extraCommandLine))
        result.AddRange(CommandLineHelper.SplitCommandLine(extraCommandLine));

      result.AddRange(found);
      return (String[]) result.ToArray(typeof (String));
    }
  }
}
