/*
 * Holds the display data of a plugin and builds it by reading assembly metadata through a
 * MetadataLoader. ReadFromAssemblies walks the files in the given order and merges title, vendor
 * and description from the plugin attributes through TryReadStringAttribute. It adds read problems
 * to the shared records collection instead of throwing. Placeholders fill whatever no assembly
 * supplied, so every field of the result is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.Application.PluginSupport
{
  public class PluginPresentation
  {
    /// <summary>
    /// Sender id used for read errors; TryReadStringAttribute appends the attribute type name to it
    /// for duplicate-attribute records.
    /// </summary>
    [NotNull] private static readonly string InfoRecordSenderId_PluginInfoReader = "PluginInfoReader";

    public string Title { get; private set; }

    public string Vendor { get; private set; }

    public Version Version
    {
      get { return AssemblyNameInfo.Version; }
    }

    public RichText Description { get; private set; }

    public AssemblyNameInfo AssemblyNameInfo { get; private set; }

    public PluginPresentation(string title, string vendor, AssemblyNameInfo assemblyNameInfo, RichText description)
    {
      Title = title;
      Vendor = vendor;
      AssemblyNameInfo = assemblyNameInfo;
      Description = description;
    }

    [NotNull]
    public static PluginPresentation ReadFromAssemblies([NotNull] IEnumerable<FileSystemPath> assemblies, [CanBeNull] MetadataLoader loader,
      [NotNull] ICollection<PluginsDirectory.Record> records)
    {
      string title = null;
      string vendor = null;
      RichText description = null;
      AssemblyNameInfo assemblyNameInfo = null;

      Lifetimes.Using(lifetime =>
      {
        // Without a supplied loader, a new one is created and added to the temporary lifetime, so
        // it lasts only for this read.
        if (loader == null)
          lifetime.Add(loader = new MetadataLoader());

        foreach (var assfile in assemblies)
        {
          try
          {
            var assembly = loader.LoadFrom(assfile, JetFunc<AssemblyNameInfo>.True);
            if (assembly.AssemblyName == null)
              throw new InvalidOperationException("The assembly file does not have an assembly name.");

            // The name and version come from the last assembly with a non-empty title, or from the
            // first assembly if none has one. With A untitled and then B titled, B's name and
            // version are used.
            if (assemblyNameInfo == null)
              assemblyNameInfo = assembly.AssemblyName;

            var readTitle = TryReadTitle(assembly, records);
            if (!readTitle.IsEmpty())
              assemblyNameInfo = assembly.AssemblyName;

            // Title, description and vendor each keep the first non-empty value found across the
            // assemblies.
            if (title.IsEmpty())
              title = readTitle;
            var readDescription = TryReadDescription(assembly, records);
            if (description == null || description.IsEmpty)
              description = readDescription;
            var readVendor = TryReadVendor(assembly, records);
            if (vendor.IsEmpty())
              vendor = readVendor;
          }
          catch (Exception ex)
          {
            // A bad file is logged and recorded, and the loop goes on with the next file. The
            // record is skipped when one with the same sender and message text already exists, so
            // reading the same file twice adds it only once.
            Logger.LogExceptionSilently(ex);

            var message = "Error reading plugin info in assembly loaded from " +
              FileSystemPathEx.QuoteIfNeeded(assfile) + ". " + ExceptionRenderer.RenderException(ex).Message;

            var sSenderId = InfoRecordSenderId_PluginInfoReader;
            if (!records.Any(rec => rec.Sender == sSenderId && rec.Message.Text == message))
            {
              records.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, sSenderId, new RichText(message), ex));
            }
          }
        }
      });

      // we don't want to pass nulls to app, which considers null as "not initialized yet" value
      if (title.IsEmpty())
        title = "Untitled"; // do not localize
      if (vendor.IsEmpty())
        vendor = "Anonymous"; // do not localize
      if (assemblyNameInfo == null)
      {
        assemblyNameInfo = new AssemblyNameInfo();
        assemblyNameInfo.Version = new Version(0, 0, 0, 0);
      }
      if (description == null || description.IsEmpty)
        description = "No comment."; // do not localize
        
      return new PluginPresentation(title, vendor, assemblyNameInfo, description);
    }

    /// <summary>
    /// Returns null when the attribute is absent. Otherwise it returns the string form of the first
    /// constructor argument of the first instance, or an empty string when that argument is null.
    /// </summary>
    private static string TryReadStringAttribute([NotNull] IMetadataAssembly assembly, [NotNull] Type typeAttr, [NotNull] ICollection<PluginsDirectory.Record> records)
    {
      var attrs = assembly.GetCustomAttributes(typeAttr.FullName);
      if (attrs.IsEmpty())
        return null;

      // Several instances still yield the first one's value but add an error record. Because the
      // check goes by sender alone, a given collection gets at most one such record per attribute
      // type.
      if (attrs.HasMultiple())
      {
        var sender = InfoRecordSenderId_PluginInfoReader + "." + typeAttr.Name; // try not to print double records

        if (!records.Any(rec => rec.Sender == sender))
        {
          records.Add(new PluginsDirectory.Record(PluginsDirectory.RecordKind.Error, sender,
            string.Format("The plugin assembly loaded from {0} has multiple {1}s in it, which is not allowed.", assembly.Location.QuoteIfNeeded(), typeAttr.Name)));
        }
      }

      return (attrs.First().ConstructorArguments.First().Value ?? "").ToString();
    }

    [CanBeNull]
    public static string TryReadTitle([NotNull] IMetadataAssembly assembly, [NotNull] ICollection<PluginsDirectory.Record> records)
    {
      return TryReadStringAttribute(assembly, typeof(PluginTitleAttribute), records);
    }

    [CanBeNull]
    public static string TryReadDescription(
      [NotNull] IMetadataAssembly assembly, [NotNull] ICollection<PluginsDirectory.Record> records)
    {
      return TryReadStringAttribute(assembly, typeof(PluginDescriptionAttribute), records);
    }

    [CanBeNull]
    public static string TryReadVendor(
      [NotNull] IMetadataAssembly assembly, [NotNull] ICollection<PluginsDirectory.Record> records)
    {
      return TryReadStringAttribute(assembly, typeof(PluginVendorAttribute), records);
    }
  }
}
