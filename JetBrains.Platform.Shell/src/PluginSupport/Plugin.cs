/*
 * Describes one plugin as a sorted, non-empty set of assembly files, with its enable state,
 * product, presentation and a live list of records gathered while reading it. The constructor
 * checks the paths before it builds the lifetime-bound IsEnabled and RuntimeInfoRecords. It
 * creates the records list before the presentation, so errors from reading metadata have somewhere
 * to go.
 */
#pragma warning disable 612
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace JetBrains.Application.PluginSupport
{
  public class Plugin
  {
    [NotNull]
    public readonly FileSystemPath[] AssemblyPaths;

    [NotNull]
    public IProperty<bool?> IsEnabled { get; private set; }

    [CanBeNull]
    public readonly IApplicationDescriptor Product;

    [NotNull]
    public PluginPresentation Presentation { get; private set; }

    [NotNull]
    public ListEvents<PluginsDirectory.Record> RuntimeInfoRecords { get; private set; }

    // note assemblies are Uri escaped
    public Plugin(Lifetime lifetime, [NotNull] IEnumerable<FileSystemPath> assemblyPaths, [CanBeNull] IApplicationDescriptor product,
      [CanBeNull] PluginPresentation presentation, [CanBeNull] MetadataLoader metadataloader)
    {
      Product = product;
      if (assemblyPaths == null) throw new ArgumentNullException("assemblyPaths");
      // Sorting by full path makes the order independent of how the caller enumerated the files.
      // This matters because PluginPresentation takes the title, vendor and description from the
      // first assembly that supplies each.
      AssemblyPaths = assemblyPaths.OrderBy(path => path.FullPath).ToArray();
      if (AssemblyPaths.IsEmpty())
        throw new ArgumentOutOfRangeException("assemblyPaths", assemblyPaths, "There must be at least one assembly path on the plugin.");

      IsEnabled = new Property<bool?>(lifetime, "Plugin.IsEnabled");
      RuntimeInfoRecords = new ListEvents<PluginsDirectory.Record>(lifetime, "Plugin.RuntimeInfoRecords") { SuppressItemErrors = true };
      Presentation = presentation ?? PluginPresentation.ReadFromAssemblies(AssemblyPaths, metadataloader, RuntimeInfoRecords);
    }
  }
}
#pragma warning restore 612
