/*
 * Turns the values of the Plugin command-line switch into plugins for the product. Each switch
 * value is split on semicolons, and each entry is resolved either as an existing file or directory
 * path or, failing that in certain cases, as an assembly name loaded by reflection. Resolved files
 * go together to DiscoverPluginsInDirectory.CreatePluginsFromFileSet, and each directory goes to
 * CreatePluginsFromDirectory. All of these calls share one MetadataLoader and one list of info
 * records that gathers progress and error messages, and both lists come back in a single
 * PluginSourceInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.Application.PluginSupport
{
  [EnvironmentComponent(Sharing.Product)]
  public class CollectPluginsOnCommandLine : IPluginSource
  {
    /// <summary>
    /// Sender id stamped on every record this class creates itself, so its messages can be told
    /// apart from those of other plugin sources.
    /// </summary>
    public static readonly string InfoRecordSenderId = "CommandLine";
    public static readonly string PluginCommandLineSwitch = "Plugin";
    internal const string PluginCommandLineSwitchInternal = "Plugin";

    private readonly Lifetime myLifetime;
    private readonly IProductCommandLine myProductCommandLine;
    private readonly IApplicationDescriptor myProduct;

    public CollectPluginsOnCommandLine([NotNull] Lifetime lifetime, [NotNull] IProductCommandLine productCommandLine, [NotNull] IApplicationDescriptor product)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (productCommandLine == null) throw new ArgumentNullException("productCommandLine");
      if (product == null) throw new ArgumentNullException("product");

      myLifetime = lifetime;
      myProductCommandLine = productCommandLine;
      myProduct = product;
    }

    /// <summary>
    /// Resolves one command-line entry to a path and its existence kind, or adds an error record
    /// and returns null so the caller drops the entry. Example: an existing Foo.dll is returned as
    /// a file, a missing MyPlugin with no extension is tried as an assembly name, and a missing
    /// Plugins\Foo.dll only yields an error.
    /// </summary>
    [CanBeNull]
    private static JetTuple<FileSystemPath, FileSystemPath.Existence> TryGetPluginFileFromCommandLineEntry([NotNull] Lifetime lifetime, string sPlugin, [NotNull] List<PluginsDirectory.Record> infoRecords)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (infoRecords == null) throw new ArgumentNullException("infoRecords");

      // Empty entries come from separators such as A;;B, because the caller splits on semicolons
      // without removing empty parts.
      if (StringUtil.IsEmpty(sPlugin))
      {
        infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, InfoRecordSenderId, "Encountered an empty entry on the plugins command line.", null));
        return null;
      }

      // Parse the Hint to get a plugin path
      var pluginFile = FileSystemPath.TryParse(sPlugin);

      // see if such file exists.
      var existence = pluginFile.IsEmpty ? (FileSystemPath.Existence?)null : pluginFile.Exists;
      // Anything other than Missing is returned as is; the caller later keeps only File and
      // Directory entries.
      if (existence.HasValue && (existence.Value != FileSystemPath.Existence.Missing))
      {
        // that's it, here's where the file is.
        return JetTuple.Of(pluginFile, existence.Value);
      }

      // A non-null reason means the entry is retried as an assembly name, and the reason text is
      // quoted in that attempt's error message. A parseable, missing path that has an extension
      // stays null and falls through to the missing-file error.
      string sWhyNotPath = null;
      if (!existence.HasValue) sWhyNotPath = "could not be parsed as a valid file system path";
      else if (StringUtil.IsEmpty(pluginFile.ExtensionNoDot)) sWhyNotPath = "does not point to an existing file and has no file extension";

      // the Hint is not a file. See if it is an assembly name.
      if (sWhyNotPath != null)
      {
        return TryGetPluginFileFromCommandLineEntry_AsAssemblyName(sPlugin, sWhyNotPath, infoRecords);
      }

      infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, InfoRecordSenderId, string.Format("The plugin “{0}” specified on the command line points to a file that does not exist.", sPlugin), null));
      return null;
    }

    /// <summary>
    /// Loads the entry with Assembly.Load and maps the assembly's CodeBase URI back to a file path.
    /// Every failed check throws, so one catch block records and logs all failures alike and the
    /// method returns null.
    /// </summary>
    [CanBeNull]
    private static JetTuple<FileSystemPath, FileSystemPath.Existence> TryGetPluginFileFromCommandLineEntry_AsAssemblyName([NotNull] string sPlugin, [NotNull] string sWhyNotPath, [NotNull] List<PluginsDirectory.Record> infoRecords)
    {
      if (sPlugin == null) throw new ArgumentNullException("sPlugin");
      if (sWhyNotPath == null) throw new ArgumentNullException("sWhyNotPath");
      if (infoRecords == null) throw new ArgumentNullException("infoRecords");

      try
      {
        var assembly = Assembly.Load(sPlugin);
        if (assembly == null) throw new InvalidOperationException("The loaded assembly is Null.");
        if (StringUtil.IsEmpty(assembly.CodeBase)) throw new InvalidOperationException("The loaded assembly does not have as codebase.");

        var pluginFile = new Uri(assembly.CodeBase).ToFileSystemPath();
        if (pluginFile.IsNullOrEmpty() || !pluginFile.ExistsFile) throw new InvalidOperationException("The loaded assembly does not have a file at its codebase.");

        // Existence is reported as File because the previous line confirmed the file exists.
        return JetTuple.Of(pluginFile, FileSystemPath.Existence.File);
      }
      catch (Exception ex)
      {
        // The record keeps both the rendered message and the exception itself, and the exception
        // is also logged without being rethrown.
        infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, InfoRecordSenderId, string.Format("The plugin “{0}” specified on the command line was treated as an assembly name {1}, but loading the assembly by name did not succeed. {2}", sPlugin, sWhyNotPath, ex.RenderException().Message), ex));
        Logger.LogExceptionSilently(ex);
      }

      return null;
    }

    #region IPluginSource Members

    /// <summary>
    /// Derived classes can override this to return false; discovery then returns only an info
    /// record and reads no command line.
    /// </summary>
    public virtual bool IsEnabled
    {
      get { return true; }
    }

    public ICollection<PluginSourceInfo> DiscoverPluginSourceInfo()
    {
      // Bail out early if this plugin source is not enabled
      if (!IsEnabled) return new[] { PluginSourceInfo.FromRecord(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, "Loading plugins from command line was suppressed by the product.", null)) };

      // get the string values of the PluginCommandLineSwitch
      var sCommandLinePluginShortPaths = ((ICommandLine)myProductCommandLine).GetKeyValues(PluginCommandLineSwitch, /*useList:*/false).SelectMany(
        value => value.Split(';')).ToList();

      // Bail out early if there aren't any entries
      if (sCommandLinePluginShortPaths.IsEmpty()) return new[] { PluginSourceInfo.FromRecord(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, "There are no plugins specified for loading on the command line.", null)) };
      var infoRecords = new List<PluginsDirectory.Record>();
      infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, string.Format("Trying to load plugins from the command line “{0}”.", sCommandLinePluginShortPaths.AggregateString(";")), null));

      // The loader is shared by all plugin creation calls below and is disposed when they finish.
      using (var loader = new MetadataLoader())
      {
        // Build a list of (hint, path)
        var pluginFileSet = (
                  from sPlugin in sCommandLinePluginShortPaths
                  select new { Hint = sPlugin, Entry = TryGetPluginFileFromCommandLineEntry(myLifetime, sPlugin, infoRecords) } into tuple
                  where tuple.Entry != null
                  select new { Hint = tuple.Hint, Path = tuple.Entry.A, Existence = tuple.Entry.B } into tuple
                  where !tuple.Path.IsNullOrEmpty()
                  select tuple).ToList();

        var plugins = new List<Plugin>();

        // Build plugins from the single files
        plugins.AddRange(DiscoverPluginsInDirectory.CreatePluginsFromFileSet(myLifetime,
          // Only listing those tuples representing a proper file
          from tuple in pluginFileSet where tuple.Existence == FileSystemPath.Existence.File
          select JetTuple.Of(tuple.Hint, tuple.Path),
          myProduct, infoRecords, loader));

        // Build plugins from the directories
        plugins.AddRange(
          // Only listing those tuples representing a directory
          from tuple in pluginFileSet where tuple.Existence == FileSystemPath.Existence.Directory
          // Create plugins from the directories group
          select DiscoverPluginsInDirectory.CreatePluginsFromDirectory(myLifetime, tuple.Path, myProduct, infoRecords, loader)
          // Make sure the type is a flat list (IEnumerable<IEnumerable<Plugin>> => IEnumerable<Plugin>)
          into subGroup from plugin in subGroup select plugin);
        // Error records from entries that failed stay in the result, next to any plugins that did
        // load.
        return new[] { new PluginSourceInfo(plugins, infoRecords) };
      }
    }
    #endregion
  }
}
