/*
 * Turns MSTestExe settings into a ready-to-run mstest.exe process. GenerateTargetContent fixes the
 * results path and clears whatever is already there. GenerateMSTestCommand then builds the switch
 * list. The result is an MSTestExeProcess, which imports the results file after the run. Relative
 * paths resolve against the agent working directory, and multi-line settings are split by
 * ForEachNewLine, which drops blank lines.
 */
using System;
using System.Collections;
using System.IO;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using JetBrains.Container;
using JetBrains.Annotations;
using log4net;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
	[ComponentImplementation]
	public class MSTestTargetGenerator
	{
    private readonly IAgentUtil myAgent;
    private readonly IImportMSTestsServiceMessage myImporter;
    private readonly ITextMessage myMessage;
    private readonly IDirecrotyWildcardResolver myResolver;

    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

		public MSTestTargetGenerator(IAgentUtil agent, IImportMSTestsServiceMessage importer, ITextMessage message, IDirecrotyWildcardResolver resolver)
		{
			myAgent = agent;
			myResolver = resolver;
			myMessage = message;
			myImporter = importer;
		}

    [NotNull]
    public IProcessTestRunner GenerateTargetContent([NotNull] IMSTestExeArguments mstestArgs)
    {
      // Uses ResultFile resolved against the working directory, or else a new temp file name with
      // ".synelio.trx" appended. For example, "C:\Temp\tmp1A.tmp" becomes
      // "C:\Temp\tmp1A.tmp.synelio.trx".
      string resultsFile = Path.GetFullPath( mstestArgs.ResultFile != null ? FullPath(mstestArgs.ResultFile) : Path.GetTempFileName() +".synelio.trx" );

      // A file or directory already at that path is removed and a warning is logged, so
      // AfterFinish's existence check can only see a file written by this run.
      if (File.Exists(resultsFile) || Directory.Exists(resultsFile))
      {
        FileUtil.SmartDelete(resultsFile);
        myMessage.Message(DateTime.Now, "MSTest result file exists. Make sure there is right file specified. Removed: " + resultsFile, Status.WARNING);
      }

      string[] arguments = GenerateMSTestCommand(mstestArgs, resultsFile);

      // The executable path is resolved against the working directory as well.
      return new MSTestExeProcess(myImporter, FullPath( mstestArgs.Path ), arguments, resultsFile);
    }

    /// <summary>
    /// Switch order: /runconfig, then one /testcontainer per resolved file, /testmetadata,
    /// /resultsfile, each /testlist, each /test, /unique, and finally the extra command-line
    /// pieces. Example: Config "a.testrunconfig", one resolved file "x\T.dll" and Test "A\nB" give
    /// /runconfig:&lt;full path&gt;, /testcontainer:x\T.dll, /resultsfile:&lt;path&gt;, /test:A,
    /// /test:B.
    /// </summary>
    [NotNull]
		private string[] GenerateMSTestCommand(IMSTestExeArguments msTestArgs, string resultsFile)
		{
      var argz = new ArrayList();

      bool hasConfigFile = !StringUtil.IsNullOrEmpty(msTestArgs.Config);
      if (hasConfigFile)
        argz.Add("/runconfig:" + FullPath(msTestArgs.Config));

      string[] include = Split(msTestArgs.AssembliesInclude);
      string[] exclude = Split(msTestArgs.AssembliesExclude);
      
      // Container switches follow whatever the resolver returns, in its order.
      string[] filez = myResolver.FindFiles(include, exclude);

      foreach (string file in filez)
        argz.Add("/testcontainer:" + file);

      if (LOG.IsDebugEnabled)
      {
        LOG.DebugFormat("Assemblies to run test on: {0}", string.Join(", ", filez));
      }

      bool hasMetadata = !StringUtil.IsNullOrEmpty(msTestArgs.Metadata);
      if (hasMetadata)
      {
        argz.Add("/testmetadata:" + FullPath(msTestArgs.Metadata)); 
      }

      // Warns only when none of the three inputs was supplied. The command is still built and
      // returned.
      if (filez.Length == 0 && !hasConfigFile && !hasMetadata)
      {
        myMessage.Message(DateTime.Now, "No assemblies, run configuration and test metadata were found", Status.WARNING);
      }
      
      argz.Add("/resultsfile:" + resultsFile);

      ForEachNewLine(argz, msTestArgs.TestList, "/testlist:", false);
      ForEachNewLine(argz, msTestArgs.Test, "/test:", false);
      
      if (msTestArgs.Unique)
        argz.Add("/unique");

      string line = msTestArgs.ExtraCommandline;
      if (line != null && !StringUtil.IsNullOrEmpty(line))
        argz.AddRange(CommandLineHelper.SplitCommandLine(line));

      return (string[]) argz.ToArray(typeof (string));
		}

		/// <summary>
		/// Splits like the switch lists but with no prefix. Null text gives an empty array.
		/// </summary>
		private string[] Split(string text)
		{
			var argz = new ArrayList();
			ForEachNewLine(argz, text, "", false);
			return (string[])argz.ToArray(typeof(string));
		}

		/// <summary>
		/// Splits on '\n' and '\r' separately, so "a\r\nb" yields "a", "", "b". Trimming and
		/// skipping empty entries drops the middle one and any whitespace-only line. Null items add
		/// nothing. With fullPath true, each entry is first resolved against the working directory.
		/// </summary>
		private void ForEachNewLine(ArrayList argz, string items, string prefix, bool fullPath)
		{
			if (items == null) return;

			var files = items.Split('\n', '\r');
			foreach (string s in files)
			{
				string name = s.Trim();
				if (name.Length == 0) continue;
				argz.Add(prefix + (fullPath ? FullPath(name) : name));
			}
		}

		/// <summary>
		/// Reads IAgentUtil.WorkingDirectory on every call.
		/// </summary>
		private string FullPath(string path)
		{
			return FileUtil.MakeFullPath(path, myAgent.WorkingDirectory);
		}
	}
}
