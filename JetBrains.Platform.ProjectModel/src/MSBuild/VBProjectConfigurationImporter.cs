/*
 * Reads VB-specific settings from an MSBuild property group element into a VB project
 * configuration after the shared managed-project import has run. Each value comes from
 * GetChildValue with a fallback default and is then mapped to an enum, parsed as a boolean, or
 * stored as a string.
 */
using System.Xml;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.ProjectModel.Properties.VB;

namespace JetBrains.ProjectModel.MSBuild
{
    internal class VBProjectConfigurationImporter : ManagedProjectConfigurationImporter
    {
        private const string DEBUG_TYPE_ELEMENT = "DebugType";
        private const string OPTION_STRICT_ELEMENT =  "OptionStrict";
        private const string OPTION_COMPARE_ELEMENT = "OptionCompare";
        private const string OPTION_EXPLICIT_ELEMENT = "OptionExplicit";
        private const string ROOT_NAMESPACE_ELEMENT = "RootNamespace";
        private const string MYTYPE_ELEMENT = "MyType";

        public VBProjectConfigurationImporter(XmlNamespaceManager namespaceManager)
            : base(namespaceManager)
        {

        }

        /// <summary>
        /// Matching ignores case: "PdbOnly" gives PDB_ONLY and "Full" gives FULL, while any other
        /// text, including the "None" default, gives NONE.
        /// </summary>
        private static DebugType GetDebugType([NotNull] string type)
        {
            type = type.ToLowerInvariant();
            if (type == "pdbonly")
            {
                return DebugType.PDB_ONLY;
            }
            
            if(type == "full")
            {
                return DebugType.FULL;
            }

            return DebugType.NONE;
        }

        protected override void ImportInternal(IManagedProjectConfiguration config,
                                                       XmlElement propertyGroupElement)
        {
            // The base import runs first, so the shared managed settings are filled in before the
            // VB ones below.
            base.ImportInternal(config, propertyGroupElement);
            // The cast throws InvalidCastException if the configuration passed in is not a VB
            // configuration.
            IVBProjectConfiguration vbConfig = (IVBProjectConfiguration) config;

            vbConfig.DebugType = GetDebugType(GetChildValue(propertyGroupElement, DEBUG_TYPE_ELEMENT, "None"));
            // A missing element falls back to "false", but bool.Parse accepts only true/false text
            // in any case, so a value such as "1" throws FormatException.
            vbConfig.DefineDebug = bool.Parse(GetChildValue(propertyGroupElement, "DefineDebug", "false"));
            vbConfig.DefineTrace = bool.Parse(GetChildValue(propertyGroupElement, "DefineTrace", "false"));
            vbConfig.WarningsAsErrors = GetChildValue(propertyGroupElement, "WarningsAsErrors", string.Empty);
        }
    }
}
