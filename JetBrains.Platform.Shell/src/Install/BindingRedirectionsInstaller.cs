/*
 * Builds an assembly configuration XML file holding binding redirections for each assembly listed
 * by each installable assembly kind, saves it into the product binaries directory, and reports
 * that file as installation data. Install takes the document from LoadConfigFile, passes it to
 * CleanupOldEntries and then to WriteNewEntries, and saves the result. The order matters.
 * WriteNewEntries throws unless LoadConfigFile has created a version-unbound assemblyBinding
 * element. Cleanup must run before writing, because new entries carry the same product tag and
 * would otherwise be deleted. The Nsp, Elem and Attr enums supply XML names through ToString, so
 * their member spellings are the literal names written.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Build.AllAssemblies;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Install
{
  [AssemblyAttributeInstaller(typeof (InstallBindingRedirectionsConfigFileAttribute), InstallerVsVersionAffinity.Neutral)]
  public class BindingRedirectionsInstaller : IAssemblyAttributeInstaller<InstallBindingRedirectionsConfigFileAttribute>
  {
    /// <summary>
    /// Selects the dependentAssembly elements under /configuration/runtime/cfg:assemblyBinding
    /// whose jb:Tag child has a ProductName attribute equal to the current product name, and
    /// detaches each one. Entries tagged with another product, and untagged entries, are kept. The
    /// configuration and runtime steps carry no prefix, so they match only elements outside any
    /// namespace. The matches are copied into a list first, so the document is not modified while
    /// the query result is enumerated.
    /// </summary>
    private static void CleanupOldEntries([NotNull] Installer installer, [NotNull] XmlDocument xmlConfig)
    {
      var orphans = xmlConfig.SelectNodes(
                                  string.Format("/{0}/{1}/{2}:{3}/{4}:{5}[string({6}:{7}/@{8})='{9}']",
                                                Elem.configuration,
                                                Elem.runtime,
                                                Nsp.cfg,
                                                Elem.assemblyBinding,
                                                Nsp.cfg,
                                                Elem.dependentAssembly,
                                                Nsp.jb,
                                                Elem.Tag,
                                                Attr.ProductName,
                                                installer.ApplicationDescriptor.ProductName
                                                ),
                                  CreateNamespaceManager(xmlConfig)).Cast<XmlElement>().ToList()
        ;

      foreach (var orphan in orphans)
        orphan.ParentNode.RemoveChild(orphan);
    }

    [NotNull]
    private static XmlNamespaceManager CreateNamespaceManager([NotNull] XmlDocument xmlDoc)
    {
      // Binds the prefixes "cfg" and "jb" (the Nsp member names) to the two Xmlns URIs. Every
      // XPath query in this class depends on these exact prefix strings.
      var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
      nsmgr.AddNamespace(Nsp.cfg.ToString(), Xmlns.AsmConfig);
      nsmgr.AddNamespace(Nsp.jb.ToString(), Xmlns.JetConfig);
      return nsmgr;
    }

    /// <summary>
    /// Starts from an empty document when sSourceRelativePath is null. Otherwise it resolves that
    /// path under sourceroot for the given assembly, requires exactly one existing match and loads
    /// it. It then guarantees the configuration/runtime/cfg:assemblyBinding skeleton that
    /// WriteNewEntries needs, creating missing parts rather than failing. It throws only when the
    /// existing root element has another name.
    /// </summary>
    [NotNull]
    private static XmlDocument LoadConfigFile([NotNull] Installer installer, InstallationSourceDirRoot2 sourceroot, [CanBeNull] String sSourceRelativePath, [NotNull] AssemblyNameInfo assname)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");
      if (assname == null)
        throw new ArgumentNullException("assname");

      var xmlConfig = new XmlDocument();

      if (sSourceRelativePath != null)
      {
        var srcFile = installer.SourceFoldersResolver.
          FindFilesUnderRoot(sourceroot, sSourceRelativePath, assname).Single(
          "???", string.Format("Only one source config file is expected. {0} matches more than one file.", sSourceRelativePath.QuoteIfNeeded()));

        if (!srcFile.ExistsFile)
          throw new InvalidOperationException(string.Format("Could not load the source config file {0}. The file does not exist.", srcFile.QuoteIfNeeded()));

        xmlConfig.Load(srcFile.FullPath);
      }

      var rootElem = (XmlElement) xmlConfig.SelectSingleNode("/*");
      if (rootElem == null)
        xmlConfig.AppendChild(rootElem = xmlConfig.CreateElement(Elem.configuration.ToString()));
      else if (rootElem.LocalName != Elem.configuration.ToString())
        throw new InvalidOperationException(string.Format("{0} is not a valid root element of an assembly configuration file, {1} expected.", rootElem.LocalName, Elem.configuration));

      var runtimeElem = (XmlElement) rootElem.SelectSingleNode(Elem.runtime.ToString());
      if (runtimeElem == null)
        rootElem.AppendChild(runtimeElem = xmlConfig.CreateElement(Elem.runtime.ToString()));

      // The test string(@version)='' matches an assemblyBinding whose version attribute is missing
      // or empty. Versioned bindings are left alone, and when only those exist a new unversioned
      // one is appended beside them.
      var assbindingElem = (XmlElement) runtimeElem.SelectSingleNode(string.Format("{0}:{1}[string(@{2})='']", Nsp.cfg, Elem.assemblyBinding, Attr.version), CreateNamespaceManager(xmlConfig));
      if (assbindingElem == null)
        runtimeElem.AppendChild(xmlConfig.CreateElement(Nsp.cfg.ToString(), Elem.assemblyBinding.ToString(), Xmlns.AsmConfig));

      return xmlConfig;
    }

    /// <summary>
    /// The member names are used verbatim as XML namespace prefixes.
    /// </summary>
    private enum Nsp
    {
      jb,
      cfg
    }

    /// <summary>
    /// The member names are the local names of the elements written. Tag and AssemblyFile live in
    /// the jb namespace, the others in cfg, except configuration and runtime, which are created
    /// without a namespace.
    /// </summary>
    private enum Elem
    {
      configuration,
      runtime,
      assemblyBinding,
      dependentAssembly,
      Tag,
      assemblyIdentity,
      bindingRedirect,
      codeBase,
      AssemblyFile
    }

    /// <summary>
    /// Both version and Version are needed, because names are case-sensitive. The lowercase one is
    /// tested on assemblyBinding and the capitalised one is written on jb:AssemblyFile.
    /// </summary>
    private enum Attr
    {
      version,
      ProductName,
      name,
      publicKeyToken,
      culture,
      oldVersion,
      newVersion,
      Version
    }

    /// <summary>
    /// AsmConfig is the standard .NET runtime assembly-binding namespace. JetConfig marks the
    /// product-specific elements that let CleanupOldEntries recognise entries it wrote earlier.
    /// </summary>
    private static class Xmlns
    {
      public static readonly string AsmConfig = "urn:schemas-microsoft-com:asm.v1";
      public static readonly string JetConfig = "urn:schemas-jetbrains-com:asm-config-metadata";
    }

    /// <summary>
    /// Derives, from one strong-named assembly name, the identity strings and version range that
    /// WriteNewEntries puts into a dependentAssembly entry.
    /// </summary>
    public class AssemblyBindingRedirections
    {
      [NotNull]
      private readonly AssemblyNameInfo myAssemblyName;

      [NotNull]
      private readonly string myNewVersionString;

      [NotNull]
      private readonly string myOldVersionString;

      [NotNull]
      private readonly byte[] myPublicKeyTokenBytes;

      [NotNull]
      private readonly string myPublicKeyTokenString;

      [NotNull]
      private readonly Version myVersionSourceHigh;

      [NotNull]
      private readonly Version myVersionSourceLow;

      [NotNull]
      private readonly Version myVersionTarget;

      public AssemblyBindingRedirections([NotNull] AssemblyNameInfo assname, AssemblyKind kind)
      {
        myAssemblyName = assname;

        if (assname == null)
          throw new ArgumentNullException("assname");

        myVersionTarget = assname.Version;

        myVersionSourceHigh = assname.Version;
        myVersionSourceLow = new Version(assname.Version.Major, assname.Version.Minor, 0, 0);

        myOldVersionString = kind == AssemblyKind.ProductBinaries 
          ? string.Format("{0}-{1}", myVersionSourceLow.ToString(4), myVersionSourceHigh.ToString(4))
          : myVersionTarget.ToString(4);
        myNewVersionString = myVersionTarget.ToString(4);

        if (assname.GetPublicKeyToken() == null || assname.GetPublicKeyToken().Length==0)
          throw new InvalidOperationException(string.Format("The assembly must have a strong name to be eligible for binding redirections."));
        
        myPublicKeyTokenBytes = assname.GetPublicKeyToken();

        // Each token byte becomes two uppercase hex digits, so bytes {0x0A, 0xFF} give "0AFF".
        StringBuilder tokenHex = new StringBuilder();

        foreach (var tokenByte in assname.GetPublicKeyToken())
        {
          tokenHex.AppendFormat("{0:X02}", tokenByte);
        }

        myPublicKeyTokenString = tokenHex.ToString();
      }

      [NotNull]
      public AssemblyNameInfo AssemblyName
      {
        get { return myAssemblyName; }
      }

      /// <summary>
      /// An empty culture string is reported as "neutral", the value assemblyIdentity uses for
      /// culture-invariant assemblies.
      /// </summary>
      public string Culure
      {
        get
        {
          return myAssemblyName.CultureInfo.IsEmpty() ? "neutral" : myAssemblyName.CultureInfo;
        }
      }

      [NotNull]
      public string Name
      {
        get { return myAssemblyName.Name; }
      }

      [NotNull]
      public string NewVersionString
      {
        get { return myNewVersionString; }
      }

      [NotNull]
      public string OldVersionString
      {
        get { return myOldVersionString; }
      }

      [NotNull]
      public byte[] PublicKeyTokenBytes
      {
        get { return myPublicKeyTokenBytes; }
      }

      [NotNull]
      public string PublicKeyTokenString
      {
        get { return myPublicKeyTokenString; }
      }

      [NotNull]
      public Version VersionSourceHigh
      {
        get { return myVersionSourceHigh; }
      }

      [NotNull]
      public Version VersionSourceLow
      {
        get { return myVersionSourceLow; }
      }

      [NotNull]
      public Version VersionTarget
      {
        get { return myVersionTarget; }
      }
    }

    /// <summary>
    /// Appends one dependentAssembly per assembly to the unversioned assemblyBinding. Each entry
    /// holds a jb:Tag naming the product, a cfg:assemblyIdentity, an optional cfg:bindingRedirect
    /// and a jb:AssemblyFile carrying the new version. Any assembly whose name cannot be read
    /// aborts the whole run.
    /// </summary>
    private static void WriteNewEntries([NotNull] Installer installer, [NotNull] XmlDocument xmlConfig)
    {
      var bindingElem = xmlConfig.SelectSingleNode(
        string.Format("/{0}/{1}/{2}:{3}[string(@{4})='']", 
        Elem.configuration,
        Elem.runtime,
        Nsp.cfg,
        Elem.assemblyBinding,
        Attr.version
        ),
                                              CreateNamespaceManager(xmlConfig)) as XmlElement;

      if (bindingElem == null)
        throw new InvalidOperationException(string.Format("Could not find a version-unbound AssemblyBinding element to place the binding redirections into."));

      foreach (var asmkindxml in AssemblyKind.AllInstallableKinds(installer).SelectMany(kind => kind.GetAssembliesInConfiguration(installer).Select(asmxml => new {AssemblyXml = asmxml, Kind = kind})))
      {
        // FindAssemblyFile is called again below only to build the error message.
        var asmnameOrig = asmkindxml.Kind.FindAssemblyFile(asmkindxml.AssemblyXml.Name, installer.SourceFoldersResolver);

        var asmname = asmnameOrig.GetAssemblyName();
        if (asmname == null)
          throw new InvalidOperationException(string.Format("Assembly name cannot be obtained from {0}", asmkindxml.Kind.FindAssemblyFile(asmkindxml.AssemblyXml.Name, installer.SourceFoldersResolver).FullPath));

        var asmredir = new AssemblyBindingRedirections(asmname, asmkindxml.Kind);

        XmlElement dependentAsm;
        bindingElem.AppendChild(dependentAsm = xmlConfig.CreateElement(Nsp.cfg.ToString(), Elem.dependentAssembly.ToString(), Xmlns.AsmConfig));
        XmlElement bindingRedirectComment;
        dependentAsm.AppendChild(bindingRedirectComment = xmlConfig.CreateElement(Nsp.jb.ToString(), Elem.Tag.ToString(), Xmlns.JetConfig));
        bindingRedirectComment.SetAttribute(Attr.ProductName.ToString(), installer.ApplicationDescriptor.ProductName);

        var idElem = xmlConfig.CreateElement(Nsp.cfg.ToString(), Elem.assemblyIdentity.ToString(), Xmlns.AsmConfig);
        dependentAsm.AppendChild(idElem);
        idElem.SetAttribute(Attr.name.ToString(), asmredir.Name);
        idElem.SetAttribute(Attr.publicKeyToken.ToString(), asmredir.PublicKeyTokenString);
        idElem.SetAttribute(Attr.culture.ToString(), asmredir.Culure);

        if (!asmredir.OldVersionString.IsEmpty() && asmredir.OldVersionString != asmredir.NewVersionString)
        {
          var redirectElem = xmlConfig.CreateElement(Nsp.cfg.ToString(), Elem.bindingRedirect.ToString(), Xmlns.AsmConfig);
          dependentAsm.AppendChild(redirectElem);
          redirectElem.SetAttribute(Attr.oldVersion.ToString(), asmredir.OldVersionString);
          redirectElem.SetAttribute(Attr.newVersion.ToString(), asmredir.NewVersionString);
        }

        // This element is the jb-namespace AssemblyFile marker, not a standard cfg codeBase
        // element, despite the variable name.
        var codebase = xmlConfig.CreateElement(Nsp.jb.ToString(), Elem.AssemblyFile.ToString(), Xmlns.JetConfig);
        dependentAsm.AppendChild(codebase);
        codebase.SetAttribute(Attr.Version.ToString(), asmredir.NewVersionString);
      }
    }

    /// <summary>
    /// The strong-name check looks at the executing assembly, the one containing this installer,
    /// not at the assembly passed in. Returning null there installs nothing. Otherwise the config
    /// is written into the product binaries directory, and that same directory is reported as the
    /// source of a single file installed straight into the install directory.
    /// </summary>
    InstallationData.InstallationData IAssemblyAttributeInstaller<InstallBindingRedirectionsConfigFileAttribute>.Install(Installer installer, Assembly assembly, InstallBindingRedirectionsConfigFileAttribute attribute)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");
      if (attribute == null)
        throw new ArgumentNullException("attribute");

      // do nothing if this assembly is not strong-named
      if (Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken().Length == 0)
        return null;

      var config = LoadConfigFile(installer, attribute.SourceRoot, attribute.SourceRelativePath, assembly.GetNameInfo());

      CleanupOldEntries(installer, config);
      WriteNewEntries(installer, config);

      var targetconfigfile = installer.SourceFoldersResolver.GetProductBinariesDir().Combine(attribute.TargetConfigFileName);
      config.Save(targetconfigfile.FullPath);

      return new InstalledFolder
             {
               SourceDir2 = installer.SourceFoldersResolver.GetProductBinariesDir(),
               TargetRoot = InstallationTargetDirRoot.InstallDir,
               TargetDir = FileSystemPath.Empty, 
               Id = attribute.TargetConfigFileName, 
               Files = {new InstalledFile(attribute.TargetConfigFileName, "")}
             }.ToInstallationData();
    }
  }
}
