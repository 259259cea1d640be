/*
 * Reads a Visual Studio .sln file line by line and turns each Project … EndProject block into
 * project data. The constructor does all the reading: it records the format version from the
 * header and gathers each block's lines. ReadProjectSection parses a block into an id, type, name,
 * resolved file path and referenced project ids, adding language and framework for website
 * projects. Malformed ids or paths are logged and either skip the project or fall back to another
 * path; an I/O error keeps whatever was read before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Standalone.WebSite;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class StudioSolutionFileParser
  {
    public const string VS_SOLUTION_EXTENSION = ".sln";

    private readonly List<StudioProjectData> myProjectsData = new List<StudioProjectData>();
    private readonly FileSystemPath mySolutionFilePath;

    private readonly SolutionFormatVersion myFormatVersion = SolutionFormatVersion.Unknown;

    public StudioSolutionFileParser(FileSystemPath solutionFilePath)
    {
      mySolutionFilePath = solutionFilePath;
      List<string> projectSection = null;
      try
      {
        using (var inputStream = solutionFilePath.OpenFileForReading())
        {
          using (var stream = new System.IO.StreamReader(inputStream))
          {
            string line;
            while ((line = stream.ReadLine()) != null)
            {
              var headerLine = ReHeaderLine.Match(line);
              if (headerLine.Success)
              {
                myFormatVersion = SolutionFormatVersion.Get(headerLine.Groups["FormatVersion"].Value);
                continue;
              }

              var projectLine = ReProject.Match(line);
              if (projectLine.Success)
              {
                // A Project line while a block is still open means the previous block had no
                // EndProject; that block is parsed as is before the new one starts.
                if (projectSection != null)
                {
                  var databaseProjectData = ReadProjectSection(projectSection);
                  if (databaseProjectData != null)
                    myProjectsData.Add(databaseProjectData);
                }
                projectSection = new List<string> {line};
                continue;
              }
              // An EndProject with no open block passes null, which ReadProjectSection turns into
              // no project.
              if (line.StartsWith("EndProject"))
              {
                var data = ReadProjectSection(projectSection);
                if (data != null)
                  myProjectsData.Add(data);
                projectSection = null;
                continue;
              }
              // Lines outside any block, such as global sections, are ignored, apart from the
              // header line.
              if (projectSection != null)
                projectSection.Add(line);
            }
            if (myFormatVersion == null)
              Logger.LogError("Failed to parse Format version from solution file '{0}'",
                              solutionFilePath);
          }
        }
      }
      catch (System.IO.IOException e)
      {
        Logger.LogMessage(default(LoggingLevel),
                          "Failed to parse solution file '{0}'",
                          solutionFilePath);
        Logger.LogExceptionSilently(e);
      }
    }

    [NotNull]
    public IList<StudioProjectData> GetProjectsData()
    {
      // Returns a copy, so callers cannot change the parser's list.
      return myProjectsData.ToArray();
    }

    [NotNull]
    public SolutionFormatVersion GetFormatVersion()
    {
      return myFormatVersion;
    }

    [CanBeNull]
    private StudioProjectData ReadProjectSection(List<string> projectSection)
    {
      if (projectSection == null || projectSection.IsEmpty())
        return null;

      var projectLine =
        projectSection.SelectNotNull(line => ReProject.Match(line)).
          SingleOrDefault(match => match.Success);
      if (projectLine == null)
        return null;

      Guid projectId, packageId;
      try
      {
        // Guid parse failures drop the whole project rather than creating it with a bad id.
        projectId = new Guid(projectLine.Groups["guid"].Value);
        packageId = new Guid(projectLine.Groups["package"].Value);
      }
      catch (FormatException e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
      catch (OverflowException e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }

      var projectPath = projectLine.Groups["project"].Value;
      var projectName = projectLine.Groups["name"].Value;

      var rootFolder = mySolutionFilePath.Directory;

      var projectFilePath = (FileSystemPath)null;
      Uri projectUri;
      try
      {
        // Path resolution: a relative path is joined to the solution's folder, and a file URI has
        // its local path joined the same way. Any other absolute URI is kept as the raw string. If
        // parsing throws, the path stays null and the fallbacks below apply.
        projectUri = new Uri(projectPath, UriKind.RelativeOrAbsolute);
        if (!projectUri.IsAbsoluteUri)
        {
          projectFilePath = rootFolder.Combine(projectPath);
        }
        else
        {
          projectFilePath = projectUri.Scheme == Uri.UriSchemeFile
            ? rootFolder.Combine(projectUri.LocalPath)
            : new FileSystemPath(projectPath);
        }
      }
      catch (ArgumentException exp)
      {
        Logger.LogExceptionSilently(exp);
      }
      catch (UriFormatException exp)
      {
        Logger.LogExceptionSilently(exp);
      }
      catch (InvalidPathException exp)
      {
        Logger.LogExceptionSilently(exp);
      }

      if (projectFilePath.IsNullOrEmpty())
      {
        // Fallback for projects without a usable path: the first non-empty
        // Debug.AspNetCompiler.PhysicalPath value in the block is used.
        var debugPathLines =
          projectSection.
            Select(line => ReDebugAspNetCompilerPhysicalPath.Match(line.Trim())).
            Where(match => match.Success).
            ToList();

        foreach (var debugPathLine in debugPathLines)
        {
          var alterPath = FileSystemPath.TryParse(debugPathLine.Groups["path"].Value);
          if (!alterPath.IsEmpty)
          {
            projectFilePath = alterPath;
            break;
          }
        }
      }

      // Last resort: the raw path is joined to the solution folder, as for a relative path.
      projectFilePath = projectFilePath ?? (rootFolder.Combine(projectPath));

      var referencesSectionProvider =
        projectSection.
          Where(line => ReReferencesLine.Match(line).Success).
          SelectMany(ReadReferences).
          AsArray();

      // Only the website project type gets language and target framework; every other type becomes
      // plain project data.
      if (Equals(packageId, ProjectTypesGuid.Vs2005WebSite))
      {
        var language = ReadWebSiteLanguage(projectSection);
        var platformId = ReadTargetFramework(projectSection);

        return new StudioWebSiteProjectData(
          projectName, projectId, packageId, projectFilePath, language,
          platformId, referencesSectionProvider);
      }
      // all other will be handled as build types
      return new StudioProjectData(
        projectName, projectId, packageId, projectFilePath,
        referencesSectionProvider);
    }

    private static ProjectLanguage ReadWebSiteLanguage(IEnumerable<string> projectSection)
    {
      var matches =
        projectSection.
          Select(line => ReDefaultWebSiteLanguage.Match(line.Trim())).
          Where(match => match.Success).ToList();

      // The first value that maps to a known language wins; otherwise the result is UNKNOWN.
      foreach (var match in matches)
      {
        var language = ProjectLanguageUtil.GetLanguageType(match.Groups["lang"].Value);
        if (language != ProjectLanguage.UNKNOWN)
          return language;
      }

      return ProjectLanguage.UNKNOWN;
    }

    private static PlatformID ReadTargetFramework(IEnumerable<string> projectSection)
    {
      var matches =
        projectSection.
          Select(line => ReTargetFrameworkMoniker.Match(line)).
          Where(match => match.Success).ToList();

      // The first moniker that parses wins. For "X,Version%3Dv4.5" the name is X and the version
      // is 4.5. A version that fails to parse is logged and the next match is tried, and null
      // means none worked.
      foreach (var match in matches)
      {
        try
        {
          var framework = match.Groups["frameworkName"].Value;
          var version = new Version(match.Groups["frameworkVersion"].Value);
          return PlatformID.CreateFromName(framework, version, null);
        }
        catch (Exception e)
        {
          Logger.LogExceptionSilently(e);
        }
      }

      return null;
    }

    private static IEnumerable<Guid> ReadReferences(string line)
    {
      var result = new List<Guid>();
      var matches = ReReferences.Matches(line);
      // Each "{id}|file;" entry yields one id, and an entry whose id is not a valid Guid is
      // skipped; for "{A}|a;{B}|b;" two entries are tried.
      foreach (Match match in matches)
      {
        try
        {
          result.Add(new Guid(match.Groups["guid"].Value));
        }
        catch (FormatException) { }
        catch (ArgumentNullException) { }
      }
      return result;
    }

#region Regexes

    private static readonly Regex ReHeaderLine = new Regex(@"Microsoft Visual Studio Solution File, Format Version (?<FormatVersion>\d+\.\d+)");

    /// <summary>
    /// Captures four quoted values in order: the type GUID in braces, the name, the project path
    /// and the project GUID.
    /// </summary>
    private static readonly Regex ReProject = new Regex(
      @"Project\(\""(?<package>\{.*?\})\"".*?\""(?<name>.*?)\"".*?\""(?<project>.*?)\"".*?\""(?<guid>.*?)\""");

    private static readonly Regex ReReferencesLine = new Regex(@"ProjectReferences\s?=\s?\"".*\""");

    /// <summary>
    /// Each match needs the trailing semicolon, so an entry without one is not read.
    /// </summary>
    private static readonly Regex ReReferences = new Regex(@"\{(?<guid>[^\}]*)\}\|(?<fileName>[^;]*);");

    private static readonly Regex ReDefaultWebSiteLanguage = new Regex(@"DefaultWebSiteLanguage = \""(?<lang>.*?)\""");
    private static readonly Regex ReTargetFrameworkMoniker = new Regex(@"TargetFrameworkMoniker = \""(?<frameworkName>.*?),Version%3Dv(?<frameworkVersion>.*?)\""");

    private static readonly Regex ReDebugAspNetCompilerPhysicalPath = new Regex(@"Debug.AspNetCompiler.PhysicalPath = \""(?<path>.*?)\""");

#endregion
  }
}
