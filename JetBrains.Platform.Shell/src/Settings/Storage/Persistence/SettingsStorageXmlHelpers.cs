/*
 * Holds the XML vocabulary of the settings storage format: element local names and namespace URIs
 * for each stored value type, the name and namespace of the key attribute, and recommended reader
 * and writer settings. XmlNamespaceDescriptions classifies a namespace URI into a known kind, by
 * exact match against known URIs or by a clr-namespace prefix, and caches each answer per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Markup;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Application.Settings.Storage.Format;
using System.Xml;

namespace JetBrains.Application.Settings.Storage.Persistence
{
  /// <summary>
  /// Contains functions concerned with Xml format knowledge. 
  /// </summary>
  public static class SettingsStorageXmlHelpers
  {
    /// <summary>
    /// Value element names are CLR type names, so an Integer value is written under an element
    /// named Int64, a Floating one under Double, and a blob under Base64Blob.
    /// </summary>
    public static class LocalName
    {
      /// <summary>
      /// Paired with the namespace from GetXmlNamespaceUriForKeyAttribute to form the key attribute
      /// on each value element.
      /// </summary>
      public const string Key = "Key";
      public static readonly string Boolean = typeof(bool).Name;
      public static readonly string Integer = typeof(long).Name;
      public static readonly string Floating = typeof(double).Name;
      public static readonly string String = typeof(string).Name;
      public static readonly string Blob = typeof(Base64Blob).Name;
    }

    [NotNull]
    public static string
      GetXmlElementLocalNameByValueTypeId(SettingsStorageHelpers.StorageValueTypeId typeid)
    {
      // Any enum value not listed here, such as one cast from an arbitrary integer, throws instead
      // of producing an element name.
      switch (typeid)
      {
        case SettingsStorageHelpers.StorageValueTypeId.Boolean: return LocalName.Boolean;
        case SettingsStorageHelpers.StorageValueTypeId.Integer: return LocalName.Integer;
        case SettingsStorageHelpers.StorageValueTypeId.Floating: return LocalName.Floating;
        case SettingsStorageHelpers.StorageValueTypeId.String: return LocalName.String;
        case SettingsStorageHelpers.StorageValueTypeId.Blob: return LocalName.Blob;
        default: throw new ArgumentOutOfRangeException("typeid", typeid, "Unknown.");
      }
    }

    [NotNull]
    public static string
      GetXmlNamespaceUriByValueTypeId(SettingsStorageHelpers.StorageValueTypeId typeid)
    {
      switch (typeid)
      {
        // The four primitive kinds map to the CLR System namespace in mscorlib; only blobs use the
        // format's own namespace, which the Settings descriptor ties to the CLR namespace
        // declaring Base64Blob.
        case SettingsStorageHelpers.StorageValueTypeId.Boolean:
        case SettingsStorageHelpers.StorageValueTypeId.Integer:
        case SettingsStorageHelpers.StorageValueTypeId.Floating:
        case SettingsStorageHelpers.StorageValueTypeId.String:
          return NamespaceUri.SystemInMscorlib;
        case SettingsStorageHelpers.StorageValueTypeId.Blob: return NamespaceUri.SettingsStorageFormat;
        default: throw new ArgumentOutOfRangeException("typeid", typeid, "Unknown.");
      }
    }

    [NotNull]
    public static string
      GetXmlNamespaceUriForKeyAttribute()
    {
      // The key attribute lives in the XAML language namespace rather than in a value-type
      // namespace.
      return NamespaceUri.SystemWindowsMarkup;
    }

    [NotNull]
    public static string
      GetXmlKeyAttributeLocalName()
    {
      return LocalName.Key;
    }

    /// <summary>
    /// Predefined instance.
    /// </summary>
    [NotNull]
    public static readonly XmlReaderSettings XmlReaderSettingsRecommended = new XmlReaderSettings
                                                                           {
                                                                             CloseInput = false,
                                                                             ConformanceLevel = ConformanceLevel.Auto,
                                                                             CheckCharacters = false,
                                                                             ValidationFlags =
                                                                               System.Xml.Schema.XmlSchemaValidationFlags.AllowXmlAttributes,
                                                                             ValidationType = ValidationType.None,
                                                                             XmlResolver = null
                                                                           };

    /// <summary>
    /// Predefined instance.
    /// </summary>
    [NotNull]
    public static readonly XmlWriterSettings XmlWriterSettingsRecommended = new XmlWriterSettings
                                                                           {
                                                                             CheckCharacters = false,
                                                                             CloseOutput = false,
                                                                             ConformanceLevel = ConformanceLevel.Auto,
                                                                             Encoding = Encoding.UTF8,
                                                                             Indent = true,
                                                                             IndentChars = "\t",
                                                                             NewLineHandling = NewLineHandling.Entitize,
                                                                             NewLineOnAttributes = false,
                                                                             OmitXmlDeclaration = false
                                                                           };


    /// <summary>
    /// Maps namespace URIs to kinds; each instance keeps its own cache, so repeated lookups on one
    /// instance skip the table scan.
    /// </summary>
    public class XmlNamespaceDescriptions
    {
      /// <summary>
      /// A table entry pairing a kind with its exact URIs and a clr-namespace prefix; a URI matches
      /// the entry when it equals one of the URIs or starts with the prefix.
      /// </summary>
      internal class NamespaceDesc
      {
        public readonly NamespaceUriKind Kind;
        public readonly string[] Uris;
        public readonly string ClrNamespacePrefix;

        public NamespaceDesc(NamespaceUriKind kind, string sClrNamespacePrefix, params string[] uris)
        {
          Kind = kind;
          ClrNamespacePrefix = sClrNamespacePrefix;
          Uris = uris;
        }

        /// <summary>
        /// Order matters: ResolveNamespaceUri takes the first entry that matches.
        /// </summary>
        public static readonly NamespaceDesc[]
          Namespaces = new[]
                       {
                         new NamespaceDesc(NamespaceUriKind.System, "clr-namespace:" + TypeOf.Int64.Namespace + ";",
                                           NamespaceUri.SystemInMscorlib),
                         new NamespaceDesc(NamespaceUriKind.Markup,
                                           "clr-namespace:" + typeof(MarkupExtension).Namespace + ";",
                                           NamespaceUri.SystemWindowsMarkup),
                         new NamespaceDesc(NamespaceUriKind.Settings,
                                           "clr-namespace:JetBrains.Application.Settings.Storage.Format;",
                                           NamespaceUri.SettingsStorageFormat),
                         new NamespaceDesc(NamespaceUriKind.SystemWindows,
                                           "clr-namespace:" + typeof(System.Windows.ResourceDictionary) + ";",
                                           NamespaceUri.SystemWindows),
                       };
      }

      /// <summary>
      /// Caches the kind for every non-empty URI asked about, including unknown ones stored as Etc.
      /// </summary>
      private readonly Dictionary<string, NamespaceUriKind>
        myMapKnownNamespaceUris = new Dictionary<string, NamespaceUriKind>();

      /// <summary>
      /// Etc covers the empty namespace and any namespace that matches no table entry.
      /// </summary>
      public enum NamespaceUriKind
      {
        System,
        Markup,
        Settings,
        Etc,
        SystemWindows
      }

      public NamespaceUriKind
        ResolveNamespaceUri([NotNull] string nsuri)
      {
        if (nsuri == null) throw new ArgumentNullException("nsuri");
        NamespaceUriKind result;
        // The empty namespace is answered as Etc without touching the cache.
        if (nsuri.IsEmpty()) return NamespaceUriKind.Etc;
        if (!myMapKnownNamespaceUris.TryGetValue(nsuri, out result))
        {
          var foundKnownNs = false;
          // Entries are scanned in table order; within an entry the exact URIs are checked before
          // the prefix.
          foreach (var desc in NamespaceDesc.Namespaces)
          {
            foreach (var uri in desc.Uris)
            {
              if (nsuri == uri)
              {
                foundKnownNs = true;
                break;
              }
            }
            // Each prefix ends with a semicolon, so
            // clr-namespace:System.Windows.Markup;assembly=... matches Markup, while a CLR
            // namespace that merely begins with the same characters, such as
            // System.Windows.MarkupExtras, does not.
            if (!foundKnownNs && nsuri.StartsWith(desc.ClrNamespacePrefix, StringComparison.Ordinal))
            {
              foundKnownNs = true;
            }
            if (foundKnownNs)
            {
              result = desc.Kind;
              break;
            }
          }
          if (!foundKnownNs)
          {
            result = NamespaceUriKind.Etc;
          }
          // Stored whether found or not, so an unknown URI is classified as Etc once and then
          // served from the cache.
          myMapKnownNamespaceUris[nsuri] = result;
        }
        return result;
      }
    }

    /// <summary>
    /// Quasi-enumeration of namespace URIs of interest.
    /// </summary>
    public static class NamespaceUri
    {
      /// <summary>
      /// The WPF presentation and XAML language namespaces, the CLR System namespace in mscorlib,
      /// and the settings format's own URN; the descriptor table and the value-type lookups refer
      /// to these constants.
      /// </summary>
      public const string
        SystemWindows = "http://schemas.microsoft.com/winfx/2006/xaml/presentation",
        SystemInMscorlib = "clr-namespace:System;assembly=mscorlib",
        SystemWindowsMarkup = "http://schemas.microsoft.com/winfx/2006/xaml",
        SettingsStorageFormat = "urn:shemas-jetbrains-com:settings-storage-xaml";
    }
  }
}
