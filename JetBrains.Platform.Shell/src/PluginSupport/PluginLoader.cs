/*
 * Loads the assemblies of enabled plugins into the environment's part catalogs and keeps each
 * plugin's enabled flag across sessions. The constructor uses a lifetime bracket: its opening
 * action reads Plugins.xml into a title-to-flag map before the plugins are seeded from it, and its
 * closing action writes the map back when the lifetime ends. Each plugin's IsEnabled is then set
 * from the map, defaulting to true, and later changes are copied back into the map.
 * PluginsToCatalogs checks the assemblies of each plugin that is enabled at that moment for a
 * name, platform version compatibility and short-name clashes, and reports problems in the
 * plugin's RuntimeInfoRecords. It turns the plugins that pass into parts catalogues, which are
 * added to FullPartCatalogSet for the lifetime.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.UI.RichText;
using JetBrains.Util;

#endregion

namespace JetBrains.Application.PluginSupport
{
    [EnvironmentComponent(Sharing.Product)]
    public class PluginLoader
    {
        /// <summary>
        /// Sender id on the info and error records this class adds to a plugin's
        /// RuntimeInfoRecords.
        /// </summary>
        public static readonly string InfoRecordSenderId = "PluginLoader";
        /// <summary>
        /// Sender id on records built from the referenced-assembly resolution failures that a
        /// plugin catalogue reports.
        /// </summary>
        private static readonly string ReferencedAssemblyResolutionFailureSenderId = "AssemblyResolution";
        /// <summary>
        /// Referenced assembly names that start with this prefix, ignoring case, count as platform
        /// references when the platform version is looked up.
        /// </summary>
        private const string JetBrainsPlatformPrefix = "JetBrains.Platform.";
        /// <summary>
        /// Maps plugin title to enabled flag. It is filled from Plugins.xml, gains an entry for
        /// each plugin not found there, follows IsEnabled changes, and is written out whole when
        /// the lifetime ends.
        /// </summary>
        private readonly Dictionary<string, bool> myPluginStateMap = new Dictionary<string, bool>();
    
        public PluginLoader(
            [NotNull] Lifetime lifetime, 
            [NotNull] PluginsDirectory pluginsDirectory,
            [NotNull] JetEnvironment environment,
            [NotNull] ProductSettingsLocation productSettingsLocation)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (pluginsDirectory == null) throw new ArgumentNullException("pluginsDirectory");
            if (environment == null) throw new ArgumentNullException("environment");
    
            // The file sits in the non-roaming user settings folder for this product, version and
            // environment, so each of these keeps its own plugin states.
            var pluginsFilePath = productSettingsLocation
                .GetUserSettingsNonRoamingDir(ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)
                .Combine("Plugins.xml");
        
            lifetime.AddBracket(
                () =>
                {
                    // When there is no file the map stays empty and every plugin starts enabled.
                    // Read errors are swallowed by CatchSilent, so any entries read before the
                    // error are kept.
                    if (pluginsFilePath.ExistsFile)
                        Logger.CatchSilent(
                            () => pluginsFilePath.OpenFileForReading().UsingDo(
                                stream => stream.ReadXml(
                                    reader =>
                                    {
                                        // A document with no root element loads nothing.
                                        if (!reader.ReadToElementStart())
                                            return;
                                        reader.ReadElementChildren(
                                            xmlReader =>
                                            {
                                                // Only child elements named plugin are read;
                                                // anything else is skipped.
                                                if (xmlReader.LocalName != "plugin")
                                                    return;
                                                // An element with no attributes is skipped.
                                                // GetAttribute looks the id up by name, whatever the
                                                // attribute order.
                                                if (!xmlReader.MoveToFirstAttribute())
                                                    return;
                                                var pluginId = xmlReader.GetAttribute("id");
                                                if (string.IsNullOrEmpty(pluginId))
                                                    return;
                                                bool pluginState;
                                                // A missing or unparsable enabled value, for example
                                                // "yes", leaves pluginState false, so that plugin
                                                // starts disabled. TryParse ignores case, so "True"
                                                // and "false" both read correctly.
                                                bool.TryParse(xmlReader.GetAttribute("enabled") ?? "", out pluginState);
                                                // When an id appears twice, the first entry wins.
                                                if (!myPluginStateMap.ContainsKey(pluginId))
                                                    myPluginStateMap.Add(pluginId, pluginState);
                                            });
                                    })));
                }, 
                () =>
                {
                    // The whole file is rewritten from the map. Only IOException is caught and
                    // logged here.
                    try
                    {
                        pluginsFilePath.OpenFileForWriting().UsingDo(
                            stream => stream.WriteXml(
                                writer =>
                                {
                                    writer.WriteStartElement("plugins");
                                    foreach (var mapElement in myPluginStateMap)
                                    {
                                        writer.WriteStartElement("plugin");
                                        writer.WriteAttributeString("id", mapElement.Key);
                                        // bool.ToString writes "True" or "False", which the
                                        // reader's TryParse accepts on the next start.
                                        writer.WriteAttributeString("enabled", mapElement.Value.ToString());
                                        writer.WriteEndElement();
                                    }
                                    writer.WriteEndElement();
                                }));
                    }
                    catch (System.IO.IOException exception)
                    {
                        Logger.LogExceptionSilently(exception);
                    }
                });
        
            foreach (var plugin in pluginsDirectory.Plugins)
            {
                var pluginTitle = plugin.Presentation.Title;
            
                bool state;
                // A plugin missing from the file is treated as enabled and added to the map, so it
                // is saved on the next write.
                if (!myPluginStateMap.TryGetValue(pluginTitle, out state))
                {
                    myPluginStateMap.Add(pluginTitle, true);
                    state = true;
                }

                // This value is read by PluginsToCatalogs below, so it decides whether the
                // plugin's catalogue is built in this session.
                plugin.IsEnabled.Value = state;
                plugin.IsEnabled.Change.Advise(
                    lifetime,
                    eArgs =>
                    {
                        // A null new value is stored as false. A later toggle only changes the
                        // saved flag; the catalogues are built once, in the call below.
                        if (eArgs.HasNew)
                            myPluginStateMap[pluginTitle] = eArgs.New ?? false;
                    });
            }
        
            PluginsToCatalogs(lifetime, pluginsDirectory.Plugins).ForEachItem(
                lifetime,
                (lifetimeCatalog, catalog) =>
                {
                    // Each catalogue is added to the environment for the lifetime it was added
                    // under in PluginsToCatalogs.
                    environment.FullPartCatalogSet.Add(lifetimeCatalog, catalog);
                });
        }

        /// <summary>
        /// Among references whose names start with the platform prefix, returns the lowest version,
        /// or null when there are none. For example, references to 8.2 and 8.1 give 8.1.
        /// </summary>
        [CanBeNull]
        private static Version GetReferencedPlatformVersion(
            IMetadataAssembly metadataAssembly)
        {
            return metadataAssembly.ReferencedAssembliesNames
                .Where(assemblyName => assemblyName.Name.StartsWith(JetBrainsPlatformPrefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(assemblyName => assemblyName.Version)
                .Select(assemblyName => assemblyName.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Builds one attribute-indexed parts catalogue per enabled plugin whose assemblies pass
        /// the checks, and adds each one to the returned collection under the lifetime. A plugin
        /// that is rejected gets error records and no catalogue.
        /// </summary>
        [NotNull]
        private static CollectionEvents<IPartsCatalogue> PluginsToCatalogs(
            [NotNull] Lifetime lifetime, 
            [NotNull] IEnumerable<Plugin> plugins)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (plugins == null) throw new ArgumentNullException("plugins");

            // Short assembly name mapped to the plugin and file that claimed it first. It is
            // shared by all plugins in this call, so a plugin earlier in enumeration order wins a
            // name clash.
            var mapAssemblies = new OneToSetMap<string, Pair<Plugin, FileSystemPath>>();
            
            var retval = new CollectionEvents<IPartsCatalogue>("PartsToLoadForPlugins");
            plugins.ForEach(
                plugin =>
                {
                    // A null IsEnabled counts as disabled.
                    if (plugin.IsEnabled.Value ?? false)
                    {
                        // Folds the assembly paths down to their deepest common parent, starting
                        // from the first file's directory. For example, P\a\x.dll and P\b\y.dll
                        // give P. First needs at least one assembly path.
                        var startupFolder = plugin.AssemblyPaths
                            .Aggregate(plugin.AssemblyPaths.First().Directory, FileSystemPath.GetDeepestCommonParent);

                        // Adds an info record with the file count and each path relative to that
                        // common folder.
                        plugin.RuntimeInfoRecords.Add(new PluginsDirectory.Record(
                            PluginsDirectory.RecordKind.Info,
                            InfoRecordSenderId,
                            new RichText(string.Format(
                                "Plugin has {0:N0} files under the {1} folder: {2}.",
                                plugin.AssemblyPaths.Count(),
                                startupFolder.QuoteIfNeeded(),
                                plugin.AssemblyPaths
                                    .Select(path => path.ConvertToRelativePath(startupFolder))
                                    .Select(path => path.QuoteIfNeeded())
                                    .AggregateString(", ")))));

                        // Set by the version checks inside the Select lambda. ToList runs that
                        // lambda inside the try, so the flag is final, and any exception has been
                        // caught, before the check below.
                        bool submissionFailed = false;
                        IEnumerable<JetTuple<string,FileSystemPath>> assemblyNameToAssemblyFilePairsOrdered;
                        try
                        {
                            assemblyNameToAssemblyFilePairsOrdered = plugin.AssemblyPaths
                                .Select(
                                    pathAssembly =>
                                    {
                                        // A failed Unblock is logged and loading goes on.
                                        Logger.Catch(() => pathAssembly.Unblock());
                                        using (var metadataLoader = new MetadataLoader())
                                        {
                                            // Reads the file's metadata only, to get its name and
                                            // references.
                                            var metadataAssembly = metadataLoader.LoadFrom(pathAssembly, JetFunc<AssemblyNameInfo>.False);
                                            var assemblyName = metadataAssembly.AssemblyName;
                                            // A file with no assembly name throws, and the catch
                                            // below rejects the whole plugin.
                                            if (assemblyName == null)
                                                throw new InvalidOperationException(string.Format(
                                                    "The file {0} does not have an assembly name.",
                                                    pathAssembly.QuoteIfNeeded()));

                                            // Null when the assembly references no platform
                                            // assembly; such files skip the version checks.
                                            var platformVersion = GetReferencedPlatformVersion(metadataAssembly);
                                            if (platformVersion != null)
                                            {
                                                // The running product version is taken from the
                                                // assembly that defines PartAttribute.
                                                var productVersion = typeof(PartAttribute)
                                                    .Assembly
                                                    .GetNameInfo()
                                                    .Version;

                                                // Only major and minor are compared: a plugin built
                                                // against 8.1 fails on 8.2, while 8.2.3 against
                                                // 8.2.0 passes this check.
                                                if (platformVersion.Major != productVersion.Major || platformVersion.Minor != productVersion.Minor)
                                                {
                                                    submissionFailed = true;
                                                    plugin.RuntimeInfoRecords.Add(new PluginsDirectory.Record(
                                                        PluginsDirectory.RecordKind.Error,
                                                        InfoRecordSenderId,
                                                        new RichText(string.Format(
                                                            "The file {0} references product version {1} which is incompatible with currently running {2}", 
                                                            pathAssembly.QuoteIfNeeded(),
                                                            platformVersion.ToString(2), 
                                                            productVersion.ToString(2)))));
                                                }
                                                // Version comparison includes build and revision, so
                                                // 8.2.3 against 8.2.0 fails here. With a newer major
                                                // version, both error records are added.
                                                if (platformVersion > productVersion)
                                                {
                                                    submissionFailed = true;
                                                    plugin.RuntimeInfoRecords.Add(new PluginsDirectory.Record(
                                                        PluginsDirectory.RecordKind.Error,
                                                        InfoRecordSenderId,
                                                        new RichText(string.Format(
                                                            "The file {0} references product version {1} which is newer than the currently running {2}", 
                                                            pathAssembly.QuoteIfNeeded(),
                                                            platformVersion, 
                                                            productVersion))));
                                                }
                                            }

                                            // The pair is returned even after a failure, so every
                                            // file is checked and all errors are recorded before
                                            // the plugin is rejected.
                                            return JetTuple.Of(assemblyName.Name, pathAssembly);
                                        }
                                    })
                                .ToList();
                        }
                        catch (Exception exception)
                        {
                            // Any exception while building the list rejects the whole plugin with
                            // a single error record, which carries the exception.
                            plugin.RuntimeInfoRecords.Add(new PluginsDirectory.Record(
                                PluginsDirectory.RecordKind.Error,
                                InfoRecordSenderId,
                                new RichText(string.Format(
                                    "Could not submit the list of plugin {0} assemblies for loading. {1}",
                                    plugin.Presentation.Title.QuoteIfNeeded(),
                                    exception.RenderException().Message)),
                                exception));
                                
                            Logger.LogExceptionSilently(exception);
                            return;
                        }

                        // One incompatible file rejects the whole plugin. None of its names have
                        // entered mapAssemblies yet, so later plugins can still claim them.
                        if (submissionFailed)
                            return;

                        // This Where has side effects on mapAssemblies; ToList runs it exactly
                        // once. A clash drops only that file, and the plugin's other assemblies
                        // still load.
                        var assemblyFilePathsOrdered = assemblyNameToAssemblyFilePairsOrdered
                            .Where(
                                tuple =>
                                {
                                    if (mapAssemblies.ContainsKey(tuple.A))
                                    {
                                        var existing = mapAssemblies[tuple.A].First();
                                        // Full names are read only for the message; a name that
                                        // cannot be read is shown as <ERROR>.
                                        var oldName = AssemblyNameReader.GetAssemblyName(tuple.B);
                                        var newName = AssemblyNameReader.GetAssemblyName(existing.Second);
                                        plugin.RuntimeInfoRecords.Add(new PluginsDirectory.Record(
                                            PluginsDirectory.RecordKind.Error,
                                            InfoRecordSenderId,
                                            new RichText(string.Format(
                                                "The plugin {0} assembly file {1} with assembly name {2} was denied loading because its short assembly name is the same as one of the already loaded assemblies of plugin {3} with assembly name {4} and codebase {5}.",
                                                plugin.Presentation.Title.QuoteIfNeeded(),
                                                tuple.B.QuoteIfNeeded(),
                                                oldName == null ? "<ERROR>" : oldName.FullName.QuoteIfNeeded(),
                                                existing.First.Presentation.Title.QuoteIfNeeded(),
                                                newName == null ? "<ERROR>" : newName.FullName.QuoteIfNeeded(),
                                                existing.Second.QuoteIfNeeded()))));
                                        return false;
                                    }

                                    // Claims the name. A second file with the same short name in
                                    // this same plugin is dropped by the branch above.
                                    mapAssemblies.Add(tuple.A, new Pair<Plugin, FileSystemPath>(plugin, tuple.B));
                                    return true;
                                })
                            .Select(tuple => tuple.B)
                            .ToList();
                            
                        // Resolver for referenced assemblies: when the plugin has a product, that
                        // product's assembly folder is searched before the platform's folder;
                        // otherwise only the platform's folder is searched.
                        var metadataAssemblyResolverFactory = new Func<Lifetime, IAssemblyResolver>(
                            lifeResolver =>
                            {
                                var assemblyDirectory1 = typeof(JetEnvironment).Assembly.GetPath().Directory;
                                var assemblyDirectory2 = plugin.Product != null ? plugin.Product.AllAssembliesResourceAssembly.GetPath().Directory : null;

                                if (assemblyDirectory2 == null)
                                    return new DefaultAssemblyResolver(assemblyDirectory1);

                                return new DefaultAssemblyResolver(
                                    assemblyDirectory2,
                                    assemblyDirectory1);
                            });
                        
                        // The catalogue covers the kept files in their original order.
                        var pluginPartCatalogue = new MetadataPartsCatalogue(
                            assemblyFilePathsOrdered,
                            new FlyweightPartFactory(),
                            metadataAssemblyResolverFactory);

                        var partsCatalogueAttributeIndexed = new AttributeIndexedPartsCatalogue(pluginPartCatalogue);
                        // Tags the catalogue with the SingleAndNotLiveComposition metadata key.
                        // The stored object carries no data of its own.
                        partsCatalogueAttributeIndexed.PutData(PartsCatalogueMetadataKeys.SingleAndNotLiveComposition, new object());
                        // Added under the caller's lifetime, so the catalogue leaves the
                        // collection when that lifetime ends.
                        retval.Add(lifetime, partsCatalogueAttributeIndexed);

                        // Copies the resolution failures the catalogue holds at this point into
                        // the plugin's records as errors.
                        plugin.RuntimeInfoRecords.AddRange(
                            pluginPartCatalogue
                                .ReferencedAssemblyResolutionFailures
                                .Exceptions
                                .Select(ex => new PluginsDirectory.Record(
                                    PluginsDirectory.RecordKind.Error,
                                    ReferencedAssemblyResolutionFailureSenderId,
                                    new RichText(ex.Message), ex)));
                    }
                });

            // The collection is filled before it is returned.
            return retval;
        }
    }
}
