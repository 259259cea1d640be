using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace JetBrains.Build.AllAssemblies {
    /// <summary>A named value of the all-assemblies XML, such as a known assembly configuration.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class KnownValueXml {
        [XmlAttribute]
        public string Name { get; set; }
    }

    /// <summary>A product edition: its display texts and the assembly configurations it switches on.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class ProductEditionXml : KnownValueXml {
        [XmlAttribute]
        public string DisplayName { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlElement("AssemblyConfigurationRef")]
        public KnownValueXml[] AssemblyConfigurationRef { get; set; }
    }

    /// <summary>A name standing for a space-separated list of configurations or aliases.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class ConfigurationAliasXml {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Configurations { get; set; }
    }

    /// <summary>An assembly named in the lists, by its simple name.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class AssemblyNameXml {
        [XmlAttribute]
        public string Name { get; set; }
    }

    /// <summary>An assembly that belongs to the configurations its expression (over the known configurations and aliases) holds for.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class ConfiguredAssemblyXml : AssemblyNameXml {
        [XmlAttribute]
        public string Configurations { get; set; }
    }

    /// <summary>An assembly copied on install, with the files that go beside it.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class InstalledAssemblyXml : ConfiguredAssemblyXml {
        [XmlAttribute, DefaultValue(false)]
        public bool ComSelfRegister { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool HasAppConfig { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool HasMainfest { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool HasProgramDatabase { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool HasXmlDoc { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool HasXmlSerializers { get; set; }
    }

    /// <summary>An assembly of the product itself, in its subplatform (the main platform when not given).</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class ProductAssemblyXml : InstalledAssemblyXml {
        [XmlAttribute, DefaultValue("Platform")]
        public string Subplatform { get; set; } = "Platform";

        /// <summary>Whether the assembly holds parts for the IDE's editor composition (MEF), so the extension manifest names it as such.</summary>
        [XmlAttribute, DefaultValue(false)]
        public bool IsMEF { get; set; }
    }

    /// <summary>An assembly the product references and ships.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class ReferenceAssemblyXml : InstalledAssemblyXml {
    }

    /// <summary>The references of the product on one platform.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class PlatformReferencesXml {
        [XmlAttribute, DefaultValue("Platform")]
        public string PlatformName { get; set; } = "Platform";

        [XmlElement("Reference")]
        public ReferenceAssemblyXml[] Reference { get; set; }
    }

    /// <summary>An assembly the product takes from the global assembly cache.</summary>
    [Serializable]
    [XmlType(Namespace="urn:shemas-jetbrains-com:all-assemblies-xml")]
    public class GacAssemblyXml : ConfiguredAssemblyXml {
    }
}
