/*
 * Runs one duplicate search as a solution component. The constructor copies the parsed options
 * into a CodeDupSettings object, the logger and the process priority. Run uses those settings to
 * collect the input files, calls the duplicate finder, and writes an XML report to the output
 * file. File collection scans the current directory with the include and exclude patterns,
 * replaces each matched solution file with the source files it lists, and sorts the result by full
 * path. Run returns 1 when no file matches and 0 after writing the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.CommandLine.DupFinder.Library;
using JetBrains.CommandLine.DupFinder.Library.Reports;
using JetBrains.dataStructures;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder
{
  [SolutionComponent]
  class DupFinderProgram
  {
    const string SLN_EXT = "sln";

    private readonly CodeDupSettings mySettings = new CodeDupSettings();
    private readonly Library.DupFinder myDupFinder;
    private readonly IApplicationDescriptor myAppDescriptor;
    private readonly IToolLogger myLogger;
    private readonly string myOutputFileName;
    private readonly bool myPrintProcessStat;
    private readonly bool myShowText;

    public DupFinderProgram(DupFinderOptions opt, Library.DupFinder dupFinder, IApplicationDescriptor appDescriptor, IToolLogger logger)
    {
      myDupFinder = dupFinder;
      myAppDescriptor = appDescriptor;
      myLogger = logger;

      // Defaults are filled first, so the scalar options assigned below override them. The pattern
      // lists below are appended to whatever the defaults already hold.
      mySettings.FillDefaults();

      if (opt.Debug)
      {
        myLogger.Info("Enabled verbose output");
        myLogger.LogDebug = true;
      }

      myPrintProcessStat = opt.ShowStats;
      myShowText = opt.ShowText;

      mySettings.IncludeFiles.AddRange(opt.IncludeFiles);
      mySettings.ExcludeFiles.AddRange(opt.ExcludeFiles);
      mySettings.SkipRegionMessageSubstring.AddRange(opt.ExcludeCodeRegionsByNameSubstring);
      mySettings.SkipByBeginningCommentSubstring.AddRange(opt.ExcludeFilesByStartingCommentSubstring);

      if (opt.IdlePriority)
      {
        // Idle priority lets other processes take the CPU first, and it stays in effect for the
        // rest of the process.
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Idle;
        myLogger.Debug("Process priority was set to Idle");
      }
      myOutputFileName = opt.OutputFile;
      myLogger.Debug("Will output to {0}", myOutputFileName);

      mySettings.DiscardCost = opt.DiscardCost;
      mySettings.Hashing.NormalizeTypes = opt.NormalizeTypes;
      mySettings.Hashing.DiscardLiterals = opt.DiscardLiterals;
      mySettings.Hashing.DiscardFieldsName = opt.DiscardFieldsName;
      mySettings.Hashing.DiscardLocalVariablesName = opt.DiscardLocalVariablesName;
      mySettings.Hashing.DiscardTypes = opt.DiscardTypes;
    }

    public int Run()
    {
      myLogger.Debug("Scanning file system");
      var files = CollectFilesToAnalyse();
      if (files.IsEmpty)
      {
        myLogger.Error("Empty input file set. Terminating");
        return 1;
      }

      myLogger.Debug("Found {0} files by patterns", files.Count);

      DupFinderResult result = myDupFinder.FindDuplicates(mySettings, files);

      myLogger.Debug("Writing report");
      // StreamWriter creates or overwrites the output file. The using block flushes and closes it
      // before the optional statistics are printed.
      using (var writer = new StreamWriter(myOutputFileName))
      {
        var report = new XmlDuplicatesReport { IncludeFragmentText = myShowText };
        report.GenerateReport(result, writer, myAppDescriptor.ProductVersion);
      }

      if (myPrintProcessStat)
      {
        var proc = Process.GetCurrentProcess();
        myLogger.Info("Total time: {0}", proc.TotalProcessorTime);
        myLogger.Info("User time: {0}", proc.UserProcessorTime);
        // Dividing by 1048576 (1024 * 1024) turns bytes into whole megabytes, truncating, so
        // 157286400 bytes prints as 150.
        myLogger.Info("Peak virtual memory: {0}MB", proc.PeakVirtualMemorySize64/1048576);
        myLogger.Info("Peak working set: {0}MB", proc.PeakWorkingSet64/1048576);
      }
      return 0;
    }

    [NotNull]
    private ImmutableArray<FileSystemPath> CollectFilesToAnalyse()
    {
      var curDir = new FileSystemPath(Directory.GetCurrentDirectory());
      var foundFiles =
        new DirectoryScanner
          {
            IncludePatterns = mySettings.IncludeFiles,
            ExcludePatterns = mySettings.ExcludeFiles
          }.FindFiles(curDir, false);
      myLogger.Debug("Matched files:");
      foundFiles.ForEach(x => myLogger.Debug("  {0}", x.FullPath));
      if (foundFiles.IsEmpty)
        myLogger.Debug("  none");

      // The set removes duplicates, such as a source file matched directly that is also listed by
      // a matched solution.
      var res = new HashSet<FileSystemPath>(foundFiles);
      // Each matched file with an sln extension, compared case-insensitively, is dropped from the
      // input and replaced by its source files.
      foreach (var path in foundFiles.Where(fs => fs.ExtensionNoDot.Equals(SLN_EXT, StringComparison.InvariantCultureIgnoreCase)))
      {
        res.Remove(path);
        res.AddRange(CollectSolutionSources(curDir, path));
      }

      var optimizedResult = new List<FileSystemPath>(res);
      // An ordinal sort on full path makes the file order independent of scan order and set order.
      optimizedResult.Sort((x, y) => string.CompareOrdinal(x.FullPath, y.FullPath));

      return optimizedResult.ToImmutableArray();
    }

    [NotNull]
    private IEnumerable<FileSystemPath> CollectSolutionSources([NotNull] FileSystemPath basePath, [NotNull] FileSystemPath path)
    {
      // AsArray materializes the source list once, so it can be enumerated again for rescanning
      // and logging.
      IEnumerable<FileSystemPath> sources = SlnImporter.GetSourceFiles(path, myLogger).AsArray();
      // When exclude patterns exist, the solution's source paths are rescanned as include patterns
      // so that the excludes also apply to them. Without excludes, the paths are used as the
      // solution lists them.
      if (mySettings.ExcludeFiles.Any())
      {
        sources =
          new DirectoryScanner
            {
              IncludePatterns = sources.Select(x => x.FullPath).ToList(),
              ExcludePatterns = mySettings.ExcludeFiles
            }.FindFiles(basePath, false);
      }

      myLogger.Debug("Expanded {0} to:", path);
      if (sources.IsEmpty())
        myLogger.Debug("  none");
      else
        foreach (var file in sources)
          myLogger.Debug("  {0}", file);

      return sources;
    }
  }
}
