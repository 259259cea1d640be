/*
 * Loads legacy XML settings and hands each loaded document, tagged with its scope, to a
 * deserializer callback supplied by the base class. User settings come from the current-version
 * file, or else from files of earlier product versions or files the product supplies; workspace
 * settings come from one legacy workspace file. A file that is missing is skipped silently. A file
 * that fails to load is logged, reported to the user in an error box and then treated as absent,
 * so one bad file does not stop the rest from loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using JetBrains.Application.Env.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Application.Configuration
{
  [Obsolete]
  public sealed class ShellSettingsComponent : SettingsComponentBase
  {
    readonly ProductSettingsLocation myProductSettingsLocation;
    readonly IThreading myThreading;
    readonly IApplicationDescriptor myProduct;
    public ShellSettingsComponent(IApplicationDescriptor product, IThreading threading,
      ProductSettingsLocation productSettingsLocation, ProductConfigurations productConfigurations) : base(productConfigurations)
    {
      myProduct = product;
      myProductSettingsLocation = productSettingsLocation;
      myThreading = threading;
    }

    /// <summary>
    /// Only user and workspace scopes are reported as valid; the array is static, so every instance
    /// returns the same one.
    /// </summary>
    protected override sealed ICollection<XmlExternalizationScope> ValidXmlExternalizationScopes
    {
      get { return ourValidXmlExternalizationScopes; }
    }
    private static readonly XmlExternalizationScope[] ourValidXmlExternalizationScopes =
        new[] { XmlExternalizationScope.UserSettings, XmlExternalizationScope.WorkspaceSettings };

    [CanBeNull]
    private XmlDocument GetWorkspaceDocument()
    {
      var answer = new XmlDocument();
      // A missing file returns null with no message; only a file that exists but fails to load
      // shows an error.
      var path = myProductSettingsLocation.AnyProductSettingsLocation.GetLegacyWorkspaceXmlPath(myProductSettingsLocation.Product);
      if (!path.ExistsFile)
        return null;

      try
      {
        answer.Load(path.FullPath);
      }
      catch (Exception ex)
      {
        // Any load failure is logged and shown together with the file path, and null is returned
        // so the caller skips the workspace scope.
        Logger.LogExceptionSilently(ex);
        MessageBox.ShowError(string.Format("The Workspace Settings file could not be loaded.\n\n{0}\nat {1}",
          ExceptionRenderer.RenderException(ex).Message, path));

        answer = null;
      }
      return answer;
    }

    protected sealed override bool OnLoadSettingsXmlBag(Action<XmlDocument, XmlExternalizationScope> funcDeserializeXmlBag)
    {
      // Asks the threading service to check the calling context before any file is read.
      myThreading.LogAssertGuarded();

      // User settings reach the callback before workspace settings, and either is skipped when its
      // loader returns null; the method returns true even when neither file exists.
      var userSettings = GetUserSettingsDocument();
      if (userSettings != null)
        funcDeserializeXmlBag(userSettings, XmlExternalizationScope.UserSettings);

      var workspaceSettings = GetWorkspaceDocument();
      if (workspaceSettings != null)
        funcDeserializeXmlBag(workspaceSettings, XmlExternalizationScope.WorkspaceSettings);

      return true;
    }

    [CanBeNull]
    private XmlDocument GetUserSettingsDocument_CurrentVersion()
    {
      var answer = new XmlDocument();
      var path = myProductSettingsLocation.AnyProductSettingsLocation.GetLegacyUserSettingsXmlPath(myProductSettingsLocation.Product);
      if (!path.ExistsFile)
        return null;

      try
      {
        answer.Load(path.FullPath);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        MessageBox.ShowError(string.Format("The User Settings file could not be loaded.\n\n{0}\nat {1}",
          ExceptionRenderer.RenderException(ex).Message, path));

        answer = null;
      }
      return answer;
    }

    [CanBeNull]
    private XmlDocument GetUserSettingsDocument_LegacyVersion()
    {
      // Candidates pair a settings file path with the product version it was written by.
      var settingsFiles = new List<JetTuple<FileSystemPath, Version>>();

      // A legacy directory adds a candidate only if the settings file exists in it, tagged with
      // that directory's version.
      foreach (var legacyDir in myProductSettingsLocation.AnyProductSettingsLocation.GetLegacyUserSettingsRoamingLegacyDirs(myProductSettingsLocation.Product))
      {
        var potentialSettingsFile = legacyDir.A.Combine(AnyProductSettingsLocation.LegacyUserSettingsFileName);
        if (potentialSettingsFile.ExistsFile)
          settingsFiles.Add(JetTuple.Of(potentialSettingsFile, legacyDir.B));
      }

      // The product may supply more candidates through its property bag; entries with an empty
      // path or a missing file are dropped, and the rest are tried after the legacy directories.
      var getCustomUserSettings = myProduct.Bag.TryGet(PropGetLegacySettingsFiles);
      var customStorages = getCustomUserSettings == null ? null : getCustomUserSettings();
      if (customStorages != null)
        settingsFiles.AddRange(customStorages.Where(customfile => !customfile.A.IsNullOrEmpty() && customfile.A.ExistsFile));

      // The first candidate that loads is returned. A candidate that fails shows an error and the
      // loop moves on to the next one, so several boxes can appear before one succeeds.
      foreach (var file in settingsFiles)
      {
        try
        {
          var answer = new XmlDocument();
          file.A.ReadStream(answer.Load);

          // Only major and minor are compared: a product at 9.2.1 gives 9.2, so a file tagged 9.1
          // triggers ShouldUpgradeSettings(9.1) before it is returned, while a file tagged 9.2
          // does not.
          if (new Version(myProduct.ProductVersion.Major, myProduct.ProductVersion.Minor) != file.B)
            ShouldUpgradeSettings(file.B);

          return answer;
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
          MessageBox.ShowError(string.Format(
              "The User Settings file from a previous version of the product could not be loaded.\n\n{0}\nat {1}",
                ExceptionRenderer.RenderException(ex).Message, file.A));
        }
      }

      return null;
    }


    [CanBeNull]
    private XmlDocument GetUserSettingsDocument()
    {
      // The legacy search runs only when the current-version file yields null; any exception from
      // either search is logged and null is returned.
      try
      {
        XmlDocument answer;

        if ((answer = GetUserSettingsDocument_CurrentVersion()) != null)
          return answer;

        if ((answer = GetUserSettingsDocument_LegacyVersion()) != null)
          return answer;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }

      return null;
    }

    /// <summary>
    /// Key for the property-bag entry that supplies extra legacy settings files.
    /// </summary>
    public static readonly PropertyId<Func<IEnumerable<JetTuple<FileSystemPath, Version>>>> PropGetLegacySettingsFiles =
      new PropertyId<Func<IEnumerable<JetTuple<FileSystemPath, Version>>>>("GetLegacySettingsFiles");
  }
}
