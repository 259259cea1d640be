/*
 * Supplies the JavaScript reference groups for the Visual Studio 11 JavaScript language service.
 * The constructor locates the JavaScript\References folder under the install directory. Groups are
 * loaded on the first request and then cached in a list that is never reloaded. They come from the
 * ReferenceGroupsRC value under the current user's language-service key. When that value is absent
 * or blank, three default groups built from files in the References folder are used instead, or no
 * groups at all if the folder was not found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using Microsoft.Win32;

namespace JetBrains.VsIntegration.DevEleven.ProjectModel
{
  [ShellComponent]
  public class JavaScriptImplicitReferences
  {
    /// <summary>
    /// Name of the registry value that holds the serialized groups.
    /// </summary>
    private const string ReferenceGroups = "ReferenceGroupsRC";
    private const string VS11RegistryPath = @"Software\Microsoft\VisualStudio\11.0";
    private const string JavaScriptLanaguageServiceKey = @"Software\Microsoft\VisualStudio\11.0\JavaScriptLanguageService";

    private IVsShell myVSShell;
    /// <summary>
    /// Null until the first request. AsList materializes the result, so the GetDefaults iterator
    /// runs only once.
    /// </summary>
    private List<ReferenceGroup> myReferenceGroups;
    /// <summary>
    /// Null when the install directory is unknown or the References folder does not exist. That
    /// case suppresses all default groups.
    /// </summary>
    private String myReferencesDirectory;

    public JavaScriptImplicitReferences(IVsShell vsShell)
    {
      myVSShell = vsShell;
      GetImplicitReferencesDirectory();
    }

    public IEnumerable<ReferenceGroup> EnumerateAllReferenceGroups()
    {
      if (myReferenceGroups == null)
        myReferenceGroups = ReadImplicitReferencesFromRegistry().AsList();
      return myReferenceGroups;
    }

    [CanBeNull]
    public ReferenceGroup GetReferenceGroup(ReferenceGroupName name)
    {
      if (myReferenceGroups == null)
        myReferenceGroups = ReadImplicitReferencesFromRegistry().AsList();
      // Returns null when the group is absent. SingleOrDefault throws InvalidOperationException if
      // the registry value lists the same group name twice.
      return myReferenceGroups.SingleOrDefault(@group => @group.GroupName == name);
    }

    #region Implementation
    /// <summary>
    /// Runs once, from the constructor, so later changes to the folder are not seen.
    /// </summary>
    private void GetImplicitReferencesDirectory()
    {
      var path = myVSShell.GetProperty<String>(VSSPROPID.VSSPROPID_InstallDirectory);
      if (path != null)
      {
        myReferencesDirectory = Path.Combine(path, "JavaScript", "References");
        if (!Directory.Exists(myReferencesDirectory))
          myReferencesDirectory = null;
      }
    }

    private IEnumerable<ReferenceGroup> ReadImplicitReferencesFromRegistry()
    {
      String registryValue = null;
      Lifetimes.Using(lifetime =>
                        {
                          var regKey = Registry.CurrentUser.OpenSubKey(lifetime, JavaScriptLanaguageServiceKey);
                          if (regKey == null)
                            return;
                          // read raw value form
                          var rawValue = regKey.GetValue(ReferenceGroups, string.Empty);
                          registryValue = rawValue as string;
                        });
      if (string.IsNullOrWhiteSpace(registryValue))
        return GetDefaults();
      return ParseValueAndGetReferenceGroups(registryValue);
    }

    /// <summary>
    /// Lazy iterator that yields nothing when the References folder is unknown. Group contents
    /// differ only in the DOM file and extra helpers. The Web group alone adds
    /// "~/Scripts/_references.js", which is kept project-relative instead of being joined to the
    /// folder.
    /// </summary>
    private IEnumerable<ReferenceGroup> GetDefaults()
    {
      if (!string.IsNullOrWhiteSpace(myReferencesDirectory))
      {
        var implicitWeb = new List<string>
                            {
                              Path.Combine(myReferencesDirectory,"libhelp.js"),
                              Path.Combine(myReferencesDirectory,"sitetypesWeb.js"),
                              Path.Combine(myReferencesDirectory,"domWeb.js"),
                              Path.Combine(myReferencesDirectory,"underscorefilter.js"),
                              Path.Combine(myReferencesDirectory,"showPlainComments.js"),
                              "~/Scripts/_references.js"
                            };

        var implicitWin = new List<string>
                            {
                              Path.Combine(myReferencesDirectory,"libhelp.js"),
                              Path.Combine(myReferencesDirectory,"sitetypesWeb.js"),
                              Path.Combine(myReferencesDirectory,"domWindows.js"),
                              Path.Combine(myReferencesDirectory,"underscorefilter.js"),
                              Path.Combine(myReferencesDirectory,"showPlainComments.js")
                            };

        var implicitDW = new List<string>
                           {
                             Path.Combine(myReferencesDirectory,"libhelp.js"),
                             Path.Combine(myReferencesDirectory,"dedicatedworker.js"),
                             Path.Combine(myReferencesDirectory,"underscorefilter.js"),
                             Path.Combine(myReferencesDirectory,"showPlainComments.js")
                           };

        yield return new ReferenceGroup(ReferenceGroupName.ImplicitWeb, implicitWeb);
        yield return new ReferenceGroup(ReferenceGroupName.ImplicitWindows, implicitWin);
        yield return new ReferenceGroup(ReferenceGroupName.DedicatedWorker, implicitDW);
      }
    }

    /// <summary>
    /// Groups are separated by ';', and inside a group the first '|' field is the name. For
    /// example, "Implicit (Web)|a.js;Foo|b.js;" yields one ImplicitWeb group holding a.js. "Foo"
    /// and the empty trailing segment both map to Unknown and are dropped.
    /// </summary>
    private static IEnumerable<ReferenceGroup> ParseValueAndGetReferenceGroups(string value)
    {
      var groups = new List<ReferenceGroup>();
      var rawgroups = value.Split(';');
      foreach (var rawgroup in rawgroups)
      {
        var items = rawgroup.Split('|');
        string strName = null;
        var refArray = new List<string>();
        // Every '|' item after the name is added; for "Dedicated Worker|a.js|b.js" the
        // list is "a.js" and "b.js".
        for (var i = 0; i < items.Length; i++)
        {
          if (i == 0)
            strName = items[i];
          else
            // Items after the group name at index 0 are added to the reference list.
            refArray.Add(items[i]);
        }
        // Names must match exactly, including case and spacing, or the group is skipped.
        var name = GetName(strName);
        if (name == ReferenceGroupName.Unknown)
          continue;
        var refgroup = new ReferenceGroup(name,refArray);
        groups.Add(refgroup);
      }
      return groups;
    }

    /// <summary>
    /// Maps the exact registry display names to enum values. Anything else, including null or an
    /// empty string, gives Unknown.
    /// </summary>
    private static ReferenceGroupName GetName(string name)
    {
      switch (name)
      {
        case "Implicit (Windows)":
          return ReferenceGroupName.ImplicitWindows;
        case "Implicit (Web)":
          return ReferenceGroupName.ImplicitWeb;
        case "Dedicated Worker":
          return ReferenceGroupName.DedicatedWorker;
          default:
          return ReferenceGroupName.Unknown;
      }
    }

    #endregion
  }

  /// <summary>
  /// Pairs a group name with its reference paths. The sequence is stored as passed in and is not
  /// copied.
  /// </summary>
  public class ReferenceGroup
  {
    public ReferenceGroupName GroupName { get; private set; }

    public IEnumerable<String> References { get; private set; }

    public ReferenceGroup(ReferenceGroupName groupName, IEnumerable<String> references)
    {
      References = references;
      GroupName = groupName;
    }

  }

}
