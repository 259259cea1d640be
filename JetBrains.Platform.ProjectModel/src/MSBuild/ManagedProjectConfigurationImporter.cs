/*
 * Copies build-configuration settings from one MSBuild PropertyGroup element into a managed
 * project configuration object. Import is the entry point and calls the virtual ImportInternal.
 * There the base class reads settings shared by managed projects, and the C# subclass first runs
 * the base reads and then adds C#-specific ones. Each child element is looked up by a prefixed
 * XPath name, so the namespace manager given to the constructor must bind
 * MSBuildProjectUtil.PREFIX.
 */
using System;
using System.Xml;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Properties.Managed;

namespace JetBrains.ProjectModel.MSBuild {
  internal class ManagedProjectConfigurationImporter {
    readonly XmlNamespaceManager myNamespaceManager;
    protected ManagedProjectConfigurationImporter(XmlNamespaceManager namespaceManager) {
      myNamespaceManager = namespaceManager;  
    }

    protected string GetChildValue(XmlElement parent, string childTag, string defaultValue) {
      // The relative path selects only direct children of parent. A missing child yields
      // defaultValue. A child that is present but empty yields "", which bool.Parse rejects with a
      // FormatException.
      var childNode = parent.SelectSingleNode(MSBuildProjectUtil.Qualify(childTag), myNamespaceManager);
      return childNode == null ? defaultValue : childNode.InnerText;
    }

    protected string GetChildValue(XmlElement parent, string childTag) {
      return GetChildValue(parent, childTag, null);
    }

    protected virtual void ImportInternal(IManagedProjectConfiguration config, XmlElement propertyGroupElement) {
      var value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.DEFINE_CONSTANTS_ELEMENT);
      // With no default, null means the element is absent, and the config keeps its current value.
      if (value != null)
        config.ConditionalCompilationConstants = value;

      // With the default "false", value is never null here, so an absent element resets Optimize
      // to false. bool.Parse ignores case and surrounding whitespace; any other text throws
      // FormatException. The same holds for every read below that passes a default.
      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.OPTIMIZE_ELEMENT, "false");
      if (value != null)
        config.Optimize = bool.Parse(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.COM_INTEROP_ELEMENT, "false");
      if (value != null)
        config.RegisterForCOMInterop = bool.Parse(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.TREAT_WARNINGS_AS_ERRORS_ELEMENT, "false");
      if (value != null)
        config.TreatWarningsAsErrors = bool.Parse(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.DOC_FILE_ELEMENT);
      if (value != null)
        config.XmlDocumentationFile = value;

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.NOWARN_ELEMENT);
      if (value != null)
        config.SuppressWarnings = value;

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.OUTPUT_PATH_ELEMENT);
      if (value != null)
        config.SetOutputDirectory(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.GENERATE_SERIALIZATION_ASSEMBLIES, "false");
      // Only the exact, case-sensitive text "On" gives true. An absent element, "Off", "Auto" or
      // "on" all give false.
      if (value != null)
        config.GenerateSerializationAssemblies = (value == "On");
    }

    public void Import(IManagedProjectConfiguration newConfig, XmlElement propertyGroupElement) {
      // A FormatException ends the import quietly. Settings assigned before the failing element
      // stay on newConfig, and later ones are not read. Other exceptions, such as
      // OverflowException from the numeric parses, reach the caller.
      try {
        ImportInternal(newConfig, propertyGroupElement);
      } catch (FormatException) {
      }
    }
  }

  internal class CSharpProjectConfigurationImporter : ManagedProjectConfigurationImporter {
    public CSharpProjectConfigurationImporter(XmlNamespaceManager namespaceManager) : base(namespaceManager) {
    }

    protected override void ImportInternal(IManagedProjectConfiguration config, XmlElement propertyGroupElement) {
      base.ImportInternal(config, propertyGroupElement);
      // The cast throws if config is not an ICSharpProjectConfiguration, and the base settings
      // have already been applied by then.
      var cSharpConfig = (ICSharpProjectConfiguration)config;
      // An absent DebugSymbols element turns debug information on, because the default is "true".
      var value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.DEBUG_SYMBOLS_ELEMENT, "true");
      if (value != null)
        cSharpConfig.GenerateDebugInformation = bool.Parse(value);
 
      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.ALLOW_UNSAFE_ELEMENT, "false");
      if (value != null)
        cSharpConfig.AllowUnsafeCode = bool.Parse(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.BASE_ADDRESS_ELEMENT);
      // uint.Parse accepts only decimal digits here, so a hexadecimal value such as "0x400000"
      // throws FormatException. That skips CheckForOverflowUnderflow, NoStdLib, FileAlignment and
      // WarningLevel.
      if (value != null)
        cSharpConfig.BaseAddress = uint.Parse(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.CHECK_OVERFLOW_ELEMENT, "false");
      if (value != null)
        cSharpConfig.CheckForOverflowUnderflow = bool.Parse(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.NOSTD_LIB_ELEMENT, "false");
      if (value != null)
        cSharpConfig.DoesNotReferenceMSCORLIB = bool.Parse(value);

      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.FILE_ALIGNMENT_ELEMENT);
      if (value != null)
        cSharpConfig.FileAlignment = uint.Parse(value);

      // An absent WarningLevel element sets level 4.
      value = GetChildValue(propertyGroupElement, MSBuildProjectUtil.WARNING_LEVEL_ELEMENT, "4");
      if (value != null)
        cSharpConfig.WarningLevel = int.Parse(value);
    }
  }
}
