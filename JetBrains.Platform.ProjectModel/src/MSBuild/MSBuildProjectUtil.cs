/*
 * Holds the MSBuild element and attribute names used by the project model, and converts between
 * those names and the model's enums: item element names to BuildAction and back, output types to
 * text, and SubType text to ItemSubType and back. It also formats GUIDs the way project files
 * write them. GetProjectTypeGuidsString reads a project file from disk and joins every
 * ProjectTypeGuids value with ';'. GetProjectTypeGuids splits such a string back into GUIDs.
 * Qualify builds prefixed names for XPath queries; the namespace manager passed with such a query
 * must bind PREFIX, or the XPath evaluation fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.MSBuild {
  public static class MSBuildProjectUtil {
    public const string DEFAULT_TARGETS_ELEMENT = "DefaultTargets";

    public const string OUTPUT_TYPE_ELEMENT = "OutputType";
    public const string OUTPUT_TYPE_WINEXE = "WinExe";
    public const string OUTPUT_TYPE_LIBRARY = "Library";
    public const string OUTPUT_TYPE_EXE = "Exe";
    public const string OUTPUT_TYPE_WINMD = "WinMD";

    /// <summary>
    /// The same "Project" text also appears below as PROJECT_REFERENCE_PROJECT_GUID_ELEMENT,
    /// PROJECT_ATTR and PROJECT_ROOT_ELEMENT; which meaning applies depends on where in the
    /// document the name is matched.
    /// </summary>
    public const string MSBUILD_ROOT_ELEMENT = "Project";
    public const string MSBUILD_VERSION_ATTR = "MSBuildVersion";
    public const string PROJECT_GUID_ELEMENT = "ProjectGuid";
    public const string PROJECT_TYPE_GUIDS_ELEMENT = "ProjectTypeGuids";

    /* VS Specific grouping element for all of the properties in the project */
    public const string PROPERTY_GROUP_ELEMENT = "PropertyGroup";
    /* ItemGroup element for files, references, project references, etc. */
    public const string ITEM_GROUP_ELEMENT = "ItemGroup";
    /* A managed project reference element. */
    public const string REFERENCE_ELEMENT = "Reference";
    public const string SDKReferenceElement = "SDKReference";
    /* element that indicates if private assembly references should be copied */
    public const string PRIVATE_ELEMENT = "Private";
    /* Import element-- we use this to import the files which define the build action for our item groups */
    public const string IMPORT_ELEMENT = "Import";
    /* Project/RootNamespace element */
    public const string ROOT_NAMESPACE_ELEMENT = "RootNamespace";
    /* An element can contain a Condition attribute */
    public const string CONDITION_ATTR = "Condition";
    public const string PLATFORM_FAMILY_NAME = "PlatformFamilyName";
    public const string TARGET_FRAMEWORK_VERSION = "TargetFrameworkVersion";
    /* An element can contain an Include attribute */
    public const string INCLUDE_ATTR = "Include";
    public const string EXCLUDE_ATTR = "Exclude";
    public const string INCLUDE_PATTERN_ATTR = "IncludePattern";
    public const string EXCLUDE_PATTERN_ATTR = "ExcludePattern";
    /* HintPath element defined for reference items in ItemGroup */
    public const string HINT_PATH_ELEMENT = "HintPath";
    public const string NAME_ELEMENT = "Name";
    /* SpecificVersion element defined for reference item in ItemGroup */
    public const string SPECIFIC_VERSION_ATTR = "SpecificVersion";
    /* Project reference element */
    public const string PROJECT_REFERENCE_ELEMENT = "ProjectReference";
    /* Project element defined for project reference items in ItemGroup */
    public const string PROJECT_REFERENCE_PROJECT_GUID_ELEMENT = "Project";
    /* Project attribute defined on reference elements in ItemGroup */
    public const string PROJECT_ATTR = "Project";
    /* Project root element */
    public const string PROJECT_ROOT_ELEMENT = "Project";

    /* Build Action element types */
    public const string COMPILE_ELEMENT = "Compile";
    public const string CONTENT_ELEMENT = "Content";
    public const string EMBEDDED_RESOURCE_ELEMENT = "EmbeddedResource";
    public const string NONE_ELEMENT = "None";
    public const string APPDESIGNER_ELEMENT = "AppDesigner";
    public const string FOLDER_ELEMENT = "Folder";

    public const string BOOTSTRAPPER_FILE = "BootstrapperFile";
    public const string SUBTYPE_ELEMENT = "SubType";
    public const string LINK_ELEMENT = "Link";
    public const string DEPENDENT_UPON_ELEMENT = "DependentUpon";

    /* Build Configuration Element types */
    public const string ALLOW_UNSAFE_ELEMENT = "AllowUnsafeBlocks";
    public const string BASE_ADDRESS_ELEMENT = "BaseAddress";
    public const string CHECK_OVERFLOW_ELEMENT = "CheckForOverflowUnderflow";
    public const string CONFIG_OVERRIDE_FILE_ELEMENT = "ConfigurationOverrideFile";
    public const string DEFINE_CONSTANTS_ELEMENT = "DefineConstants";
    public const string DOC_FILE_ELEMENT = "DocumentationFile";
    public const string DEBUG_SYMBOLS_ELEMENT = "DebugSymbols";
    public const string FILE_ALIGNMENT_ELEMENT = "FileAlignment";
    public const string NOSTD_LIB_ELEMENT = "NoStdLib";
    public const string NOWARN_ELEMENT = "NoWarn";
    public const string OPTIMIZE_ELEMENT = "Optimize";
    public const string OUTPUT_PATH_ELEMENT = "OutputPath";
    public const string COM_INTEROP_ELEMENT = "RegisterForComInterop";
    public const string REMOVE_INTEGER_ELEMENT = "RemoveIntegerChecks";
    public const string TREAT_WARNINGS_AS_ERRORS_ELEMENT = "TreatWarningsAsErrors";
    public const string WARNING_LEVEL_ELEMENT = "WarningLevel";

    public const string GENERATE_SERIALIZATION_ASSEMBLIES = "GenerateSerializationAssemblies";

    public const string ASSEMBLY_NAME_ELEMENT = "AssemblyName";

    public const string MY_TYPE = "MyType";

    public const string PROJECT_EXTENSIONS = "ProjectExtensions";
    public const string RESHARPER_EXTENSIONS = "ReSharper";

    public const string XMLNS_ATTR = "xmlns";
    /// <summary>
    /// Default namespace of this project format's elements. XPath does not apply a default
    /// namespace to unprefixed names, so queries reach these elements through a prefixed name such
    /// as one built by Qualify.
    /// </summary>
    public const string XMLNS_URI = "http://schemas.microsoft.com/developer/msbuild/2003";

    public const string UNIT_TEST = "Unittest";

    public const string XAML_PAGE = "Page";
    public const string XAML_APP_DEFINITION = "ApplicationDefinition";
    /// <summary>
    /// XAML_APP_DEF and XAML_APP_DEF_2 differ only in letter case; the switch in
    /// GetBuildActionByItemElement matches case-sensitively, so both spellings are listed there.
    /// </summary>
    public const string XAML_APP_DEF = "XamlAppDef";
    public const string XAML_APP_DEF_2 = "XamlAppdef";
    public const string XAML_DESIGN_DATA = "DesignData";
    public const string XAML_DESIGN_DATA_WITH_TYPES = "DesignDataWithDesignTimeCreatableTypes";
    public const string XAML_SILVERLIGHT_PAGE = "SilverlightPage";

    public const string XAML_ACROPOLIS_COMPONENT = "AcropolisComponent";

    public const string RESOURCE_ELEMENT = "Resource";

    public const string APPX_MANIFEST_ELEMENT = "AppxManifest";

    /// <summary>
    /// Prefix that Qualify puts in front of element names.
    /// </summary>
    public const string PREFIX = "pr";

    public const string SUBTYPE_DESIGNER = "Designer";
    public const string SUBTYPE_USERCONTROL = "UserControl";
    public const string SUBTYPE_FORM = "Form";
    public const string SUBTYPE_COMPONENT = "Component";

    //get buildAction from the element that was used to declare the project item
    public static BuildAction GetBuildActionByItemElement(XmlElement itemElement) {
      // XmlElement.Name is the qualified name, including any prefix, and the string switch is
      // ordinal and case-sensitive. So "compile", or a prefixed "x:Compile", falls to the default
      // case and yields UNKNOWN.
      switch (itemElement.Name) {
        case COMPILE_ELEMENT:
          return BuildAction.COMPILE;
        case RESOURCE_ELEMENT: return BuildAction.XAML_RESOURCE;
        case EMBEDDED_RESOURCE_ELEMENT:
          return BuildAction.EMBEDDED_RESOURCE;
        case NONE_ELEMENT:
          return BuildAction.NONE;
        case APPDESIGNER_ELEMENT:
          return BuildAction.APPDESIGNER;
        case CONTENT_ELEMENT:
          return BuildAction.CONTENT;

        // All three spellings map to one action, but GetMSBuildItemType writes back only
        // XAML_APP_DEFINITION. An item read from "XamlAppDef" is therefore written as
        // "ApplicationDefinition".
        case XAML_APP_DEFINITION:
        case XAML_APP_DEF_2:
        case XAML_APP_DEF:
          return BuildAction.XAML_APPLICATION_DEFINITION;
        case XAML_PAGE: return BuildAction.XAML_PAGE;
        case XAML_DESIGN_DATA: return BuildAction.XAML_DESIGN_DATA;
        case XAML_DESIGN_DATA_WITH_TYPES: return BuildAction.XAML_DESIGN_DATA_WITH_TYPES;
        case APPX_MANIFEST_ELEMENT: return BuildAction.APPX_MANIFEST;
        default:
          return BuildAction.UNKNOWN;
      }
    }

    public static string GetGuidRepr(Guid guid) {
      // Guid.ToString() gives the hyphenated lowercase form, which is upper-cased with the
      // invariant culture and wrapped in braces. For example, 00112233-4455-6677-8899-aabbccddeeff
      // becomes {00112233-4455-6677-8899-AABBCCDDEEFF}, whatever the current culture is.
      return "{" + guid.ToString().ToUpper(CultureInfo.InvariantCulture) + "}";
    }

    public static string GetMSBuildOutputType(ProjectOutputType type) {
      switch (type) {
        case ProjectOutputType.LIBRARY:
          return OUTPUT_TYPE_LIBRARY;
        case ProjectOutputType.WIN_EXE:
          return OUTPUT_TYPE_WINEXE;
        case ProjectOutputType.CONSOLE_EXE:
          return OUTPUT_TYPE_EXE;
        case ProjectOutputType.WINMDOBJ:
          return OUTPUT_TYPE_WINMD;
      }
      // Reached for any ProjectOutputType value other than the four cases above; after the
      // Logger.Fail call the method returns null to the caller.
      Logger.Fail("Unknown ProjectOutputType: {0}", type);
      return null;
    }
    
    /// <summary>
    /// Matching is case-sensitive, and a null string goes to the default case. No text maps to
    /// CODE: the empty string that GetItemSubType(CODE) produces comes back here as UNKNOWN.
    /// </summary>
    public static ItemSubType GetItemSubType(string itemSubType) {
      switch (itemSubType) {
        case SUBTYPE_DESIGNER:
          return ItemSubType.DESIGNER;
        case SUBTYPE_USERCONTROL:
          return ItemSubType.USER_CONTROL;
        case SUBTYPE_FORM:
          return ItemSubType.FORM;
        case SUBTYPE_COMPONENT:
          return ItemSubType.COMPONENT;
        default:
          return ItemSubType.UNKNOWN;
      }
    }

    /// <summary>
    /// CODE becomes an empty string. Values not listed, UNKNOWN among them, become the marker text
    /// "!UNKNOWN!", which the string overload above maps back to UNKNOWN.
    /// </summary>
    public static string GetItemSubType(ItemSubType subType) {
      switch (subType) {
        case ItemSubType.CODE:
          return string.Empty;
        case ItemSubType.DESIGNER:
          return SUBTYPE_DESIGNER;
        case ItemSubType.COMPONENT:
          return SUBTYPE_COMPONENT;
        case ItemSubType.USER_CONTROL:
          return SUBTYPE_USERCONTROL;
        case ItemSubType.FORM:
          return SUBTYPE_FORM;
      }
      return "!UNKNOWN!";
    }

    public static string GetMSBuildItemType(IProjectFile file) {
      // Reads the build action from the file's properties on each call. Each action mapped here
      // returns an element name that GetBuildActionByItemElement maps back to the same action, so
      // these actions survive a write-then-read round trip.
      switch (file.GetProperties().BuildAction) {
        case BuildAction.COMPILE:
          return COMPILE_ELEMENT;
        case BuildAction.CONTENT:
          return CONTENT_ELEMENT;
        case BuildAction.EMBEDDED_RESOURCE:
          return EMBEDDED_RESOURCE_ELEMENT;
        case BuildAction.APPDESIGNER:
          return APPDESIGNER_ELEMENT;
        case BuildAction.NONE:
          return NONE_ELEMENT;
        case BuildAction.XAML_RESOURCE:
          return RESOURCE_ELEMENT;
        case BuildAction.APPX_MANIFEST:
          return APPX_MANIFEST_ELEMENT;
        case BuildAction.XAML_PAGE:
          return XAML_PAGE;
        case BuildAction.XAML_APPLICATION_DEFINITION:
          return XAML_APP_DEFINITION;
        case BuildAction.XAML_DESIGN_DATA:
          return XAML_DESIGN_DATA;
        case BuildAction.XAML_DESIGN_DATA_WITH_TYPES:
          return XAML_DESIGN_DATA_WITH_TYPES;
      }
      // Build actions without an item element are written as
      // None, so a read and write round trip can change the item kind.
      return NONE_ELEMENT;
    }

    [NotNull]
    public static ICollection<Guid> GetProjectTypeGuids([CanBeNull] string guidsString) {
      // Null or empty input returns the shared empty array. Unlike the List returned below,
      // callers cannot add to it.
      if (string.IsNullOrEmpty(guidsString))
        return EmptyArray<Guid>.Instance;

      // The pieces are not trimmed before parsing. Any piece the Guid constructor rejects, such as
      // the empty piece left by a trailing ';', raises FormatException and is dropped silently. So
      // "{A};" yields one GUID if {A} parses.
      var guidsAsStrings = guidsString.Split(';');
      // The capacity is the number of pieces; the result is shorter when some pieces fail to
      // parse.
      var result = new List<Guid>(guidsAsStrings.Length);
      foreach (var s in guidsAsStrings) {
        try {
          result.Add(new Guid(s));
        }
        catch (FormatException) {}
      }

      return result;
    }

    [CanBeNull]
    public static string GetProjectTypeGuidsString(FileSystemPath projectFileLocation) {
      if (projectFileLocation.IsNullOrEmpty())
        return null;

      var sb = new StringBuilder();

      // CreateReadStream returns null when the file cannot be opened. A using statement accepts
      // null and skips Dispose, so the null check inside is enough.
      using (var projectFile = CreateReadStream(projectFileLocation)) {
        if (projectFile == null)
          return null;

        try {
          var xmlDoc = new XmlDocument();
          // With no resolver, Load does not fetch external DTDs or entities referenced by the
          // file.
          xmlDoc.XmlResolver = null;
          xmlDoc.Load(projectFile);
          var xNode = xmlDoc.DocumentElement;
          if (xNode == null)
            return null;

          // "*" matches child elements in any namespace, so no namespace manager is needed here.
          // Only direct children of the root are searched for PropertyGroup, and only their direct
          // children for ProjectTypeGuids; deeper nesting is not visited.
          var xNodeList = xNode.SelectNodes("*");
          if (xNodeList == null)
            return null;

          foreach (var node in xNodeList) {
            var xe = node as XmlElement;
            if (xe == null || xe.Name != PROPERTY_GROUP_ELEMENT)
              continue;

            var xnl = xe.SelectNodes("*");
            if (xnl == null)
              continue;

            foreach (var childNode in xnl) {
              var childNodeXE = childNode as XmlElement;
              if (childNodeXE == null || childNodeXE.Name != PROJECT_TYPE_GUIDS_ELEMENT)
                continue;

              // Empty values are skipped so that no doubled separators appear. Two groups holding
              // "{A};{B}" and "{C}" give "{A};{B};{C}", which GetProjectTypeGuids then splits into
              // three GUIDs.
              var guidsString = childNodeXE.InnerText;
              if (string.IsNullOrEmpty(guidsString))
                continue;

              if (sb.Length != 0)
                sb.Append(';');

              sb.Append(guidsString);
            }
          }
        } catch (XmlException) {
        } catch (IOException) {
        }
      }
      // Null means the path was empty, the file could not be opened or the document had no root
      // element. An empty string means no values were found, or an XmlException or IOException
      // ended the scan; in that case any values gathered earlier are still returned.
      return sb.ToString();
    }

    [CanBeNull]
    private static Stream CreateReadStream(FileSystemPath location) {
      // An empty path gives null without touching the file system.
      if (location.IsEmpty)
        return null;

      Stream result;
      // Each listed exception turns into a null result; any other exception reaches the caller.
      // The caller owns and disposes the returned stream.
      try {
        result = location.OpenFileForReading();
      } catch (UnauthorizedAccessException) {
        return null;
      } catch (DirectoryNotFoundException) {
        return null;
      } catch (FileNotFoundException) {
        return null;
      } catch (IOException) {
        return null;
      } catch (NotSupportedException) {
        return null;
      }
      return result;
    }

    public static string Qualify(string elementName) {
      // For example, Qualify("OutputPath") returns "pr:OutputPath".
      return PREFIX + ':' + elementName;
    }
  }
}
