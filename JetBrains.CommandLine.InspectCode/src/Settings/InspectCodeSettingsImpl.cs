/*
 * Shell component that exposes the parsed settings data through the settings interface, building
 * FileSystemPath values from the stored strings on each read. IsValid resolves the solution path
 * and the optional profile path against the working directory and checks that those files exist.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Settings;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.CommandLine.InspectCode.Settings
{
  [ShellComponent]
  public class InspectCodeSettingsImpl : IInspectCodeSettings
  {
    private readonly InspectCodeSettingsData myData;

    public InspectCodeSettingsImpl(InspectCodeSettingsData settingsData)
    {
      myData = settingsData;
    }

    public virtual FileSystemPath SolutionFile
    {
      get { return new FileSystemPath(myData.SolutionFile); }
    }

    public virtual string[] IncludedProjects
    {
      get { return myData.IncludedProjects.AsReadOnly().AsArray(); }
    }

    public virtual bool NoSolutionWideAnalysis
    {
      get { return myData.NoSolutionWideAnalysis; }
    }

    public virtual FileSystemPath OutputFile
    {
      get { return new FileSystemPath(myData.OutputFile); }
    }
    public FileSystemPath CustomSettingsProfile
    {
      // An unset profile maps to FileSystemPath.Empty rather than to a path built from a null or
      // empty string.
      get { return myData.CustomSettingsProfile.IsNullOrEmpty() ? FileSystemPath.Empty : new FileSystemPath(myData.CustomSettingsProfile); }
    }
    public bool SupressBuildInSettings
    {
      get { return myData.SupressBuildInSettings; }
    }

    public virtual bool Debug
    {
      get { return myData.Debug; }
    }

    public virtual bool DumpProjectModel
    {
      get { return myData.DumpProjectModel; }
    }


    public virtual bool IsValid(out string errorDescription)
    {
      try
      {
        // Combined with the working directory, so a relative argument resolves from where the tool
        // was started.
        var fullSolutionPath = new FileSystemPath(System.IO.Directory.GetCurrentDirectory()).Combine(myData.SolutionFile);
        if (!fullSolutionPath.ExistsFile)
        {
          errorDescription = string.Format("Can't find target solution file on path {0}", fullSolutionPath);
          return false;
        }

        // The profile is checked only when one was given, and an empty value passes.
        if (!StringUtil.IsEmpty(myData.CustomSettingsProfile))
        {
          var fullPathToCustomSettings = new FileSystemPath(System.IO.Directory.GetCurrentDirectory()).Combine(myData.CustomSettingsProfile);
          if (!fullPathToCustomSettings.ExistsFile)
          {
            errorDescription = string.Format("Can't find custom settings profile on path {0}", fullPathToCustomSettings);
            return false;
          }
        }

        errorDescription = string.Empty;
        return true;
      }
      catch (Exception ex)
      {
        // Any exception while building or probing the paths becomes the error message and a false
        // result instead of propagating.
        errorDescription = ex.Message;
        return false;
      }
    }
  }
}
