/*
 * Turns a folder of files into Plugin objects. CreatePluginsFromDirectory checks the folder and
 * lists every file in it and its subfolders, tagging each with the folder's name.
 * CreatePluginsFromFileSet asks TryGetPluginTitleFromFile to load each file as an assembly and
 * read its plugin title. It then groups the loadable files by title and builds one Plugin per
 * group. Each step reports what it finds by adding records to the caller's infoRecords collection,
 * and each add is wrapped in Logger.Catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.PluginSupport;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.Application.PluginSupport
{
  /// <summary>
  /// Discovers plugins from a directory or an explicit file set, writing progress and problems as
  /// records into the collection the caller passes in.
  /// </summary>
  public static class DiscoverPluginsInDirectory
  {
    /// <summary>
    /// Sender id put on each record this class adds, except the record for no loadable files, which
    /// uses CollectPluginsOnCommandLine's id.
    /// </summary>
    private static readonly string InfoRecordSenderId = "DiscoverPluginsInDirectory";

    /// <summary>
    /// Returns an empty list, after adding an Error record, when the folder does not exist. Returns
    /// an empty list, after adding a Warning record, when the folder holds no files at any depth.
    /// Otherwise it hands every file to CreatePluginsFromFileSet.
    /// </summary>
    [NotNull]
    public static IEnumerable<Plugin> CreatePluginsFromDirectory(
      [NotNull] JetBrains.DataFlow.Lifetime lifetime,
      [NotNull] FileSystemPath pathDirectory,
      [NotNull] IApplicationDescriptor product,
      [NotNull] ICollection<PluginsDirectory.Record> infoRecords,
      [NotNull] MetadataLoader loader)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (pathDirectory == null)
        throw new ArgumentNullException("pathDirectory");
      if (product == null)
        throw new ArgumentNullException("product");
      if (infoRecords == null)
        throw new ArgumentNullException("infoRecords");
      if (loader == null)
        throw new ArgumentNullException("loader");

      if (!pathDirectory.ExistsDirectory)
      {
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, InfoRecordSenderId, (RichText)string.Format("Could not discover plugins in the {0} folder because it did not exist.", FileSystemPathEx.QuoteIfNeeded(pathDirectory)), null)));
        return EmptyList<Plugin>.InstanceList;
      }
      // The search recurses, so files in nested subfolders count. The result is materialized so
      // its Count can go into the Info record and the same list can be handed on.
      List<FileSystemPath> pluginfiles =
        pathDirectory.GetChildFiles("*", PathSearchFlags.RecurseIntoSubdirectories).ToList<FileSystemPath>();
      if (pluginfiles.IsEmpty<FileSystemPath>())
      {
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Warning, InfoRecordSenderId, (RichText)string.Format("Could not discover plugins in the {0} folder because there are no files in it.", FileSystemPathEx.QuoteIfNeeded(pathDirectory)), null)));
        return EmptyList<Plugin>.InstanceList;
      }
      Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, (RichText)string.Format("Looking for plugins among {0:N0} files in the {1} folder and its subfolders.", pluginfiles.Count, FileSystemPathEx.QuoteIfNeeded(pathDirectory)), null)));
      // Every file is paired with the folder's Name as its origin, which later appears in
      // load-error messages.
      return CreatePluginsFromFileSet(lifetime, pluginfiles.Select<FileSystemPath, JetTuple<string, FileSystemPath>>((Func<FileSystemPath, JetTuple<string, FileSystemPath>>) (path => JetTuple.Of<string, FileSystemPath>(pathDirectory.Name, path))), product, infoRecords, loader);
    }

    /// <summary>
    /// product is not null-checked here, unlike the other arguments. Files that cannot be loaded
    /// are dropped. If none remain, the result is empty.
    /// </summary>
    [NotNull]
    public static IEnumerable<Plugin> CreatePluginsFromFileSet(
      [NotNull] JetBrains.DataFlow.Lifetime lifetime,
      [NotNull] IEnumerable<JetTuple<string, FileSystemPath>> pluginfiles,
      IApplicationDescriptor product,
      [NotNull] ICollection<PluginsDirectory.Record> infoRecords,
      [NotNull] MetadataLoader loader)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (pluginfiles == null)
        throw new ArgumentNullException("pluginfiles");
      if (infoRecords == null)
        throw new ArgumentNullException("infoRecords");
      if (loader == null)
        throw new ArgumentNullException("loader");

      // TryGetPluginTitleFromFile returns null for a file it cannot load, and those files are
      // filtered out. An assembly with no title yields "", so it stays in. ToList makes each file
      // load exactly once.
      List<JetTuple<string, FileSystemPath, string>> titled =
        pluginfiles
          .Select<JetTuple<string, FileSystemPath>, JetTuple<string, FileSystemPath, string>>(
            (Func<JetTuple<string, FileSystemPath>, JetTuple<string, FileSystemPath, string>>)(tuple =>
              JetTuple.Of<string, FileSystemPath, string>(tuple.A, tuple.B,
                TryGetPluginTitleFromFile(tuple.A, tuple.B, loader, infoRecords))))
          .Where<JetTuple<string, FileSystemPath, string>>(
            (Func<JetTuple<string, FileSystemPath, string>, bool>)(tuple => tuple.C != null)).ToList<
            JetTuple<string, FileSystemPath, string>>();
      if (titled.IsEmpty<JetTuple<string, FileSystemPath, string>>())
      {
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, CollectPluginsOnCommandLine.InfoRecordSenderId, (RichText)"None of the plugin files could be loaded as a .NET assembly.", null)));
        return EmptyList<Plugin>.InstanceList;
      }
      // All files in a group go into a single Plugin. The presentation is left null.
      Func<IEnumerable<JetTuple<string, FileSystemPath, string>>, Plugin> FCreatePlugin =
        (Func<IEnumerable<JetTuple<string, FileSystemPath, string>>, Plugin>) (assemblies =>
          new Plugin(lifetime, assemblies.Select<JetTuple<string, FileSystemPath, string>, FileSystemPath>((Func<JetTuple<string, FileSystemPath, string>, FileSystemPath>)(tuple => tuple.B)), product, null, loader));
      // GroupBy is deferred, so each CountIs, Single, First or Count call below regroups the
      // in-memory titled list without loading any file again.
      IEnumerable<IGrouping<string, JetTuple<string, FileSystemPath, string>>> groupedByTitle =
        titled.GroupBy<JetTuple<string, FileSystemPath, string>, string>(
          (Func<JetTuple<string, FileSystemPath, string>, string>)(tuple => tuple.C));
      // With a single title group, every loadable file goes into one plugin. That group may be the
      // untitled "" group.
      if (groupedByTitle.CountIs<IGrouping<string, JetTuple<string, FileSystemPath, string>>>(1))
      {
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, (RichText) string.Format("Creating one plugin out of {0:N0} plugin assemblies that have the same plugin title {1}.", groupedByTitle.Single<IGrouping<string, JetTuple<string, FileSystemPath, string>>>().Count<JetTuple<string, FileSystemPath, string>>(), groupedByTitle.Single<IGrouping<string, JetTuple<string, FileSystemPath, string>>>().Key.QuoteIfNeeded()), null)));
        return new Plugin[1]
        {
          FCreatePlugin(groupedByTitle.Single<IGrouping<string, JetTuple<string, FileSystemPath, string>>>())
        };
      }
      // Exactly one real title plus untitled files are merged into one plugin. For example, three
      // files titled "X" and two with no title give one plugin of five files. The log counts 3
      // titled and 2 anonymous.
      if (groupedByTitle.CountIs<IGrouping<string, JetTuple<string, FileSystemPath, string>>>(2) && groupedByTitle.Any<IGrouping<string, JetTuple<string, FileSystemPath, string>>>((Func<IGrouping<string, JetTuple<string, FileSystemPath, string>>, bool>) (group => group.Key == "")))
      {
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, (RichText) string.Format("Creating one plugin out of {0:N0} plugin assemblies that have the same plugin title {1} and {2:N0} anonymous plugin assemblies that go alongside them.", groupedByTitle.First(group => !group.Key.IsEmpty()).Count<JetTuple<string, FileSystemPath, string>>(), groupedByTitle.First(group => !group.Key.IsEmpty()).Key.QuoteIfNeeded(), groupedByTitle.Where(group => group.Key.IsEmpty()).SelectMany(x => x).Count<JetTuple<string, FileSystemPath, string>>()), null)));
        return new Plugin[1]
        {
          FCreatePlugin(groupedByTitle.SelectMany(group => group))
        };
      }
      // In every other case, each title group becomes its own plugin, and the untitled "" group,
      // if present, becomes a separate one. For example, groups "X", "Y" and "" give three
      // plugins. The Select is lazy, so the plugins and their Info records are created only when
      // the caller enumerates the result, and again on every enumeration.
      return groupedByTitle.Select<IGrouping<string, JetTuple<string, FileSystemPath, string>>, Plugin>((Func<IGrouping<string, JetTuple<string, FileSystemPath, string>>, Plugin>) (tuple =>
      {
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, (RichText) string.Format("Creating one plugin out of {0:N0} plugin assemblies grouped by the same plugin title {1} (in total, there're {2:N0} plugin files in {3:N0} groups).", tuple.Count<JetTuple<string, FileSystemPath, string>>(), tuple.Key.QuoteIfNeeded(), titled.Count, groupedByTitle.Count<IGrouping<string, JetTuple<string, FileSystemPath, string>>>()), null)));
        return FCreatePlugin(tuple);
      }));
    }

    /// <summary>
    /// Returns null when the file cannot be loaded or loading throws, and returns "" when the
    /// assembly has no readable title. Each outcome adds a record. sPluginOrigin is quoted into
    /// error messages only when it is not empty.
    /// </summary>
    public static string TryGetPluginTitleFromFile(
      string sPluginOrigin,
      FileSystemPath path,
      MetadataLoader loader,
      ICollection<PluginsDirectory.Record> infoRecords)
    {
      try
      {
        // JetFunc<AssemblyNameInfo>.True is passed as the filter argument of TryLoadFrom.
        IMetadataAssembly assembly = loader.TryLoadFrom(path, JetFunc<AssemblyNameInfo>.True);
        if (assembly == null)
        {
          Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, InfoRecordSenderId, (RichText) string.Format("The plugin {0}file {1} could not be loaded as valid a .NET assembly.", (!StringUtil.IsEmpty(sPluginOrigin) ? ("“" + sPluginOrigin + "” ") : ""), path), null)));
          return null;
        }
        // A missing title is coerced to "" so that a loaded but untitled assembly is told apart
        // from a failed load (null). The caller relies on this difference.
        string title = PluginPresentation.TryReadTitle(assembly, infoRecords) ?? "";
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Info, InfoRecordSenderId, (RichText) string.Format("The plugin file {0} with plugin title {1} is eligible for loading as a plugin assembly.", path.QuoteIfNeeded(), title.QuoteIfNeeded()), null)));
        return title;
      }
      catch (Exception ex)
      {
        // The exception is attached to the record and its rendered message is appended to the
        // text. It is then logged silently, so one bad file never stops discovery of the rest.
        Logger.Catch(() => infoRecords.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, InfoRecordSenderId, (RichText) string.Format("The plugin {0}file {1} could not be loaded as valid a .NET assembly and checked for the plugin title. {2}", (!StringUtil.IsEmpty(sPluginOrigin) ? ("“" + sPluginOrigin + "” ") : ""), path, ExceptionRenderer.RenderException(ex).Message), ex)));
        Logger.LogExceptionSilently(ex);
        return null;
      }
    }
  }

  internal static class MyClassExtensions
  {
    /// <summary>
    /// Extension that simply forwards to the instance's Foo.
    /// </summary>
    public static void Ext(this IMyClass z)
    {
      z.Foo();
    }
  }

  internal class MyClass : IMyClass
  {
    public void Foo()
    {
    }
  }
}
