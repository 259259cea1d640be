/*
 * Collects the source files of a Visual Studio solution. GetSourceFiles finds project entries in
 * the solution text, and GetProjIncludes reads each project's XML for included file names with the
 * help of IncludeCollector, which walks that XML recursively. Wildcard includes are expanded by
 * scanning the project directory, while plain includes are checked for existence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder
{
  public static class SlnImporter
  {
    /// <summary>
    /// Matches solution lines of the form Project("{id}") = "name", "path", where the id is 36
    /// letters, digits or hyphens; group 1 is the project name and group 2 its path relative to the
    /// solution.
    /// </summary>
    private static readonly Regex ourProjectRegex = new Regex("Project\\(\\\"\\{[a-zA-Z0-9\\-]{36}\\}\\\"\\) = \\\"([^\"]+)\\\", \\\"([^\"]+)\\\"");
    /// <summary>
    /// Takes the Include attribute of Compile elements and the RelPath attribute of File elements,
    /// skipping empty values. Any other element is descended into, so groups nested at any depth
    /// are searched, but children of Compile and File are not.
    /// </summary>
    static void IncludeCollector(XmlReader reader, ICollection<string> result)
    {
      if (reader.Name == "Compile")
      {
        var include = reader.GetAttribute("Include");
        if (!string.IsNullOrEmpty(include))
          result.Add(include);
      }
      else if (reader.Name == "File")
      {
        var relPath = reader.GetAttribute("RelPath");
        if (!string.IsNullOrEmpty(relPath))
          result.Add(relPath);
      }
      else
        reader.ReadSubElements(x => IncludeCollector(x, result));
    }

    static IEnumerable<FileSystemPath> GetProjIncludes(FileSystemPath proj, IToolLogger logger)
    {
      logger.Debug("... reading " + proj);
      try
      {
        var includes = new List<string>();
        using (var reader = XmlReader.Create(proj.FullPath))
        {
          reader.ReadToElementStart();
          reader.ReadSubElements(x => IncludeCollector(x, includes));
        }

        var result = new List<string>();
        var resultAbsPath = new List<FileSystemPath>();
        foreach (var inc in includes)
        {
          // Entries containing ? or * are patterns, gathered for a single directory scan. The rest
          // are paths relative to the project directory, and missing ones are warned about and
          // dropped.
          if (inc.IndexOf('?') >= 0 || inc.IndexOf('*') >= 0)
            result.Add(inc);
          else
          {
            var path = proj.Directory.Combine(inc);
            if (path.ExistsFile)
              resultAbsPath.Add(path);
            else
              logger.Warn("Can't find included file {0} from project {1}", inc, proj);
          }
        }

        if (!result.IsEmpty())
        {
          logger.Debug("...   matching files by wildcards in " + proj);
          resultAbsPath.AddRange(new DirectoryScanner { IncludePatterns = result }.FindFiles(proj.Directory, false));
        }

        return resultAbsPath;
      }
      catch (Exception ex)
      {
        // A failure while reading one project is logged and yields no files, so the remaining
        // projects of the solution are still processed.
        logger.Warn("Error while parsing {0}: {1}", proj.FullPath, ex);
        return EmptyArray<FileSystemPath>.Instance;
      }
    }

    public static IEnumerable<FileSystemPath> GetSourceFiles(FileSystemPath sln, IToolLogger logger)
    {
      var result = new List<FileSystemPath>();
      var text = File.ReadAllText(sln.FullPath);

      foreach (Match match in ourProjectRegex.Matches(text))
      {
        // Project paths are resolved against the solution's directory, and entries whose path is
        // not an existing file are skipped.
        var proj = sln.Directory.Combine(match.Groups[2].Value);
        if (proj.ExistsFile)
        {
          // Files are appended in solution order without removing duplicates, so a file included
          // by two projects appears twice.
          result.AddRange(GetProjIncludes(proj, logger));
        }
      }

      return result;
    }
  }
}
