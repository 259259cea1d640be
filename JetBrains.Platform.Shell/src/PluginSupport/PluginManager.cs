/*
 * Finds plugins on disk at startup and turns each folder of DLLs into a Plugin held in a plain
 * list. The constructor runs LoadPlugins, which scans the roaming, local and machine Plugins
 * folders in that order, and each folder or child folder with DLLs becomes one candidate whose id
 * is the folder name. LoadPlugin loads every DLL, drops the candidate on the first failure or on a
 * title clash, then sets IsEnabled from the saved state map that ReadFromXml fills and WriteToXml
 * writes back, keyed by title. Problems are logged and shown in message boxes rather than thrown.
 */
#pragma warning disable 612
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Application.Env.Components;
using JetBrains.Util;

namespace JetBrains.Application.PluginSupport
{
  [Obsolete("Baltic: To be removed")]
  public class PluginManager
  {
    private readonly List<Plugin> myPlugins = new List<Plugin>();
    /// <summary>
    /// Saved enable state keyed by plugin title; a title that is absent means enabled. ReadFromXml
    /// replaces it as a whole, and LoadPlugin drains it entry by entry as it applies the states.
    /// </summary>
    private Dictionary<string, bool> myPluginIdToStateMap = new Dictionary<string, bool>();

    [NotNull]
    public FileSystemPath PluginsDirectoryMachine
    {
      get { return myProductSettingsLocation.InstallDir.Combine("Plugins"); }
    }

    [NotNull]
    public FileSystemPath PluginsDirectoryUserLocal
    {
      get
      {
        return
          myProductSettingsLocation.GetUserSettingsNonRoamingDir(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)
            .Combine("Plugins");
      }
    }

    [NotNull]
    public FileSystemPath PluginsDirectoryUserRoaming
    {
      get
      {
        return
          myProductSettingsLocation.GetUserSettingsRoamingDir(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)
            .Combine("Plugins");
      }
    }

    private readonly Lifetime myLifetime;
    private readonly IEnumerable<IExceptionReportDataProvider> myExceptionReportDataProviders;
    private readonly ProductSettingsLocation myProductSettingsLocation;
    private readonly IApplicationDescriptor myProduct;

    public PluginManager(Lifetime lifetime, IEnumerable<IExceptionReportDataProvider> exceptionReportDataProviders, IApplicationDescriptor applicationDescriptor,
      IProductCommandLine productCommandLine, ProductSettingsLocation productSettingsLocation)
    {
      myLifetime = lifetime;
      myExceptionReportDataProviders = exceptionReportDataProviders;
      myProductSettingsLocation = productSettingsLocation;
      myProduct = applicationDescriptor;

      // Loading runs inside the constructor, so every field above must be assigned first; the
      // folder properties read myProductSettingsLocation.
      LoadPlugins();
    }

    public IList<Plugin> Plugins
    {
      get { return myPlugins; }
    }

    /// <summary>
    /// Builds one message: a header, then either the single error text or up to MaxErrors bullets.
    /// With 20 errors, 16 bullets are listed, followed by "… and 4 more."
    /// </summary>
    private void ReportPluginLoadingErrors(Plugin plugin, ICollection<ExceptionData> errors)
    {
      var sb = new StringBuilder();

      sb.AppendLine("The plugin {0} failed to load and was disabled.",
        StringUtil.QuoteIfNeeded(plugin.Presentation.Title), myProduct.ProductName);
      sb.AppendLine();

      if (errors.Count == 1)
      {
        sb.AppendLine(errors.Single().Message);
      }
      else
      {
        sb.AppendLine("Errors:");
        const int MaxErrors = 16;

        foreach (var errorData in errors.Take(MaxErrors))
        {
          sb.Append("• ");
          sb.AppendLine(errorData.Message);
        }

        if (errors.Count > MaxErrors)
        {
          sb.AppendLine("• … and {0:N0} more.", errors.Count - MaxErrors);
        }
      }

      MessageBox.ShowError(sb.ToString(), "Plugins");
    }

    /// <summary>
    /// Load order is roaming, then local, then machine. When titles collide, the earlier folder's
    /// plugin is kept.
    /// </summary>
    private void LoadPlugins()
    {
      LoadPluginsFromDirectory(PluginsDirectoryUserRoaming);
      LoadPluginsFromDirectory(PluginsDirectoryUserLocal);
      LoadPluginsFromDirectory(PluginsDirectoryMachine);

      LoadPluginsFromCommandLine();
    }

    protected internal void UpdatePluginState([NotNull] Plugin plugin)
    {
      if (plugin == null)
        throw new ArgumentNullException("plugin");
      var pluginState = plugin.IsEnabled.Value ?? false;
    }

    /// <summary>
    /// Every file must load before anything is registered. The first failure shows an error and
    /// abandons the whole plugin, even though its earlier assemblies have already been loaded.
    /// </summary>
    private void LoadPlugin(string id, FileSystemPath[] assfiles)
    {
      Assembly[] assemblies = new Assembly[assfiles.Length];
      for (int i = 0; i < assfiles.Length; i++)
      {
        // don't use LoadFile, or assemblies referencing other plugins will fail to resolve them
        var assfile = assfiles[i];
        try
        {
          assemblies[i] = Assembly.LoadFrom(assfile.FullPath);  
        }
        catch(FileNotFoundException ex)
        {
          Logger.LogExceptionSilently(ex);
          MessageBox.ShowError(string.Format("The plugin file {0} could not be found.", assfile.QuoteIfNeeded()));
          return;
        }
        catch(Exception ex)
        {
          Logger.LogExceptionSilently(ex);
          MessageBox.ShowError(string.Format("The plugin {0} could not be loaded from {1}.\n\n{2}",
            StringUtil.QuoteIfNeeded(assfile.NameWithoutExtension),
            assfile.QuoteIfNeeded(),
            ExceptionRenderer.RenderException(ex).Message));
          return;
        }
      }

      // A duplicate is reported and not added. The check compares the folder name with existing
      // titles.
      if(myPlugins.Any(pl => pl.Presentation.Title == id))
      {
        MessageBox.ShowError(string.Format("Cannot load the {0} plugin because a plugin with the same name has already been loaded.",
          StringUtil.QuoteIfNeeded(id)));
        return;
      }

      var plugin = new Plugin(myLifetime, assfiles, null, null, null);
      myPlugins.Add(plugin);

      bool state;
      // A title with no saved state defaults to enabled. Removing the entry afterwards leaves the
      // map holding only the states of titles that have not been loaded.
      if (!myPluginIdToStateMap.TryGetValue(plugin.Presentation.Title, out state))
        state = true;
      myPluginIdToStateMap.Remove(plugin.Presentation.Title);
      plugin.IsEnabled.Value = state;

      if (state)
      {
        StoringExceptionReportService exceptions;

        // A temporary exception reporting scope is attached to the logger and stores into
        // exceptions; whatever it holds afterwards decides whether the plugin stays enabled.
        using (new ExceptionReporting(EternalLifetime.Instance, exceptions = new StoringExceptionReportService(), SimpleTaskExecutor.Instance,
          myExceptionReportDataProviders, null, new TempFolderExceptionStorageLocator(), null,
          new ReportAllExceptionReportStrategy(),
          null, null).AttachToLogger())
        {
          Logger.Catch(() => { });
        }

        // Any stored exception switches the plugin off, overriding the state set just above, and
        // all of them are reported together.
        if (exceptions.Exceptions.Any())
        {
          plugin.IsEnabled.Value = false;
          ReportPluginLoadingErrors(plugin, exceptions.Exceptions);
        }
      }
    }

    private void LoadPluginsFromCommandLine()
    {
    }

    /// <summary>
    /// A missing folder is skipped silently. The folder itself is tried before each child folder,
    /// so DLLs placed in the Plugins folder itself form a plugin whose id is that folder's name.
    /// </summary>
    private void LoadPluginsFromDirectory(FileSystemPath dirPath)
    {
      if (!dirPath.ExistsDirectory)
        return;

      foreach (var pluginDirPath in new[] {dirPath}.Concat(dirPath.GetChildDirectories()))
      {
        try
        {
          var assemblies = pluginDirPath.GetChildFiles("*.dll").ToArray();
          if (assemblies.Length > 0)
            LoadPlugin(pluginDirPath.Name, assemblies);
        }
        catch(Exception ex)
        {
          // The failure is confined to this folder, so the remaining folders are still scanned.
          Logger.LogExceptionSilently(ex);
          MessageBox.ShowError(string.Format("Could not load plugins from the {0} folder.\n\n{1}",
            pluginDirPath.QuoteIfNeeded(),
            ExceptionRenderer.RenderException(ex).Message));
        }
      }

    }

    /// <summary>
    /// Rebuilds the state map from every plugin element under element; a null element leaves the
    /// map empty. Only the exact text true counts as enabled, and a repeated id keeps its last
    /// value.
    /// </summary>
    private void ReadFromXml(XmlElement element)
    {
      myPluginIdToStateMap = new Dictionary<string, bool>();
      if (element == null)
        return;

      foreach (XmlElement pluginElement in element.GetElementsByTagName("plugin"))
      {
        var id = pluginElement.GetAttribute("id");
        var enabledString = pluginElement.ReadLeafElementValue("enabled");
        myPluginIdToStateMap[id] = enabledString == "true";
      }
    }

    /// <summary>
    /// Writes one plugin element per loaded plugin, with the title as the id; an unset IsEnabled is
    /// stored as false.
    /// </summary>
    private void WriteToXml(XmlElement element)
    {
      foreach (var plugin in myPlugins)
      {
        var pluginElement = element.CreateElement("plugin");
        pluginElement.SetAttribute("id", plugin.Presentation.Title);
        pluginElement.CreateLeafElementWithValue("enabled", (plugin.IsEnabled.Value ?? false) ? "true" : "false");
      }
    }
  }
}
#pragma warning restore 612
