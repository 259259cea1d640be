/*
 * Builds the product's installation data by finding installer classes in the product assemblies
 * and running them. The constructor resolves the assembly configurations through an application
 * descriptor and installs an assembly resolver. It also creates a folder resolver and a lazily
 * built parts catalogue. CollectInstallers scans each assembly's metadata for installer-marked
 * types, creates one shared instance per installer type and files it into three collections that
 * are filled or reset together. HarvestInstallationData runs the static, then assembly-attribute,
 * then type-attribute installers into one container, and GetInstallationData caches the result.
 * VsVersion must be set before collection, because installers are filtered by IsVsVersionNeutral
 * at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Application.Parts;
using JetBrains.Build.AllAssemblies;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Access;

namespace JetBrains.Application.Install
{
  public class Installer
  {
    #region InstallerSourceFoldersResolver

    /// <summary>
    /// Turns file masks into concrete files or directories, either under the product binaries
    /// directory or under the "Lib" references directories of the product home and its
    /// subplatforms.
    /// </summary>
    public class InstallerSourceFoldersResolver
    {
      /// <summary>
      /// Appended to the product home for the product's own references, e.g. &lt;home&gt;\Lib, and
      /// to each subplatform folder, e.g. &lt;home&gt;\&lt;subplatform&gt;\Lib.
      /// </summary>
      [NotNull]
      [PublicAPI]
      public static readonly string ReferencesDirectoryName = "Lib";

      [NotNull] public readonly InstallerBaseFolders BaseFolders;
      [NotNull] private readonly AllAssembliesXml myAllAssembliesXml;

      public InstallerSourceFoldersResolver(
        [NotNull] InstallerBaseFolders basefolders, 
        [NotNull] AllAssembliesXml allAssembliesXml)
      {
        if (basefolders == null) throw new ArgumentNullException("basefolders");
        if (allAssembliesXml == null) throw new ArgumentNullException("allAssembliesXml");

        this.BaseFolders = basefolders;
        this.myAllAssembliesXml = allAssembliesXml;
      }

      /// <summary>
      /// Every references-directory lookup goes through here, so it fails fast when the home
      /// directory is null or empty, while binaries-directory lookups keep working in that mode.
      /// </summary>
      [NotNull]
      private FileSystemPath GetProductHomeDir()
      {
        var productHomeDir = BaseFolders.ProductHomeDir;
        if (productHomeDir.IsNullOrEmpty())
          throw new InvalidOperationException("The installer is operating in such a mode that the product home location and all of its data is not available. You cannot resolve some folders such as references directories in this mode.");
        return productHomeDir;
      }

      [NotNull]
      public FileSystemPath GetProductBinariesDir()
      {
        return BaseFolders.ProductBinariesDir;
      }

      [NotNull]
      public FileSystemPath GetSubplatformReferencesDir([NotNull] AllAssembliesXml.Subplatform subplatform)
      {
        if (subplatform == null) throw new ArgumentNullException("subplatform");
        // For a subplatform named "Core" this yields <home>\Core\Lib.
        return GetProductHomeDir().Combine(subplatform.Name).Combine(ReferencesDirectoryName);
      }

      [NotNull]
      [PublicAPI]
      public FileSystemPath GetSubplatformReferencesDir([NotNull] string sSubplatformName)
      {
        if (sSubplatformName == null) throw new ArgumentNullException("sSubplatformName");
        return GetProductHomeDir().Combine(sSubplatformName).Combine(ReferencesDirectoryName);
      }

      [NotNull]
      public FileSystemPath GetProductReferencesDir()
      {
        return GetProductHomeDir().Combine(ReferencesDirectoryName);
      }

      /// <summary>
      /// Looks in the references directory of every known subplatform plus the product's own one.
      /// Exactly one of these directories may contain matches, and it must be the product's own
      /// directory or one reachable from the given subplatform through ReferencedSubplatforms.
      /// Example: mask "x64\a*.dll" searches &lt;home&gt;\&lt;sp&gt;\Lib\x64 for "a*.dll" in each
      /// candidate. All matches from the single matching directory are returned.
      /// </summary>
      [NotNull]
      public IList<FileSystemPath> FindFilesInReferencesDirectories([NotNull] string mask, [CanBeNull] AllAssembliesXml.Subplatform subplatform)
      {
        if (mask == null) throw new ArgumentNullException("mask");

        // split the mask
        FileSystemPath maskdir;
        string maskfile;
        GetMaskDirAndName(mask, out maskdir, out maskfile);
        // With no subplatform the set stays empty, so only the product's own references directory
        // (the null entry) counts as legitimate.
        var hashReferences = subplatform != null ? subplatform.EnumerateRecursivelyBfsDistinct(sp => sp.ReferencedSubplatforms) : new JetHashSet<AllAssembliesXml.Subplatform>();
        // find some legitimate files
        Func<AllAssembliesXml.Subplatform, bool> FIsLegit = sp => sp == null || hashReferences.Contains(sp);
        // folders mapped to search by subplatform
        var pathProductHomeDir = GetProductHomeDir();
        // A null subplatform combines an empty name, so the product's own lookup directory becomes
        // <home>\Lib\<maskdir>.
        Func<AllAssembliesXml.Subplatform, FileSystemPath> FGetLookupDir = sp => pathProductHomeDir.Combine(sp != null ? sp.Name : "").Combine(ReferencesDirectoryName).Combine(maskdir);

        // The null appended to the subplatform list stands for the product's own references
        // directory. ToList enumerates each directory once, so the counting below reuses the same
        // file lists.
        var liTuples =
          (from sp in myAllAssembliesXml.AllSubplatforms.Concat((AllAssembliesXml.Subplatform) null)
          select new
            {
              Subplatform = sp,
              Files = FGetLookupDir(sp).GetChildFiles(maskfile).ToList(),
              IsLegit = FIsLegit(sp)
            }).ToList();
        // Counts directories with matches, not files: three matching files in one directory give
        // 1.
        var cFileMatches = liTuples.Where(tuple => tuple.Files.Any()).Count();
        // A flag, despite its name: true when at least one legitimate directory has matches.
        bool cFileMatchesLegit = (from tuple in liTuples
          where tuple.IsLegit
          where tuple.Files.Any()
          select tuple).Any();
        // analyse the conditions and throw an exception, if needed
        if (cFileMatches != 1 || !cFileMatchesLegit)
        {
          string message;
          if (cFileMatches < 1)
            message = string.Format("There are no files matching {0} in any references directories of the product and its subplatforms.", mask.QuoteIfNeeded());
          else if (cFileMatches > 1)
            message = string.Format("The matching of files by {0} is ambiguous across subplatforms of the product.", mask.QuoteIfNeeded());
          else if (!cFileMatchesLegit)
            message = string.Format("There files matching {0} are only encountered in references directory of a subplatform which is not transitively referenced by the current subplatform, {1}.", mask.QuoteIfNeeded(), subplatform);
          else
            message = string.Format("There was some problem matching files by {0} in references directories of the product and its subplatforms.", mask.QuoteIfNeeded());
          throw new InvalidOperationException(message);
        }
        // compose the result
        return liTuples.Single(tuple => tuple.Files.Any()).Files;
      }

      private static void GetMaskDirAndName([NotNull] string mask, [NotNull] out FileSystemPath maskdir, [NotNull] out string maskfile)
      {
        if (mask == null) throw new ArgumentNullException("mask");
        
        var idx = mask.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
        if (idx < 0)
        {
          maskdir = FileSystemPath.Empty;
          maskfile = mask;
          return;
        }

        maskdir = new FileSystemPath(mask.Substring(0, idx));
        // An absolute directory part is rejected so that combining it with a base directory keeps
        // the lookup under that base.
        if (maskdir.IsAbsolute)
          throw new InvalidOperationException(string.Format("The mask {0} cannot be an absolute path.", mask.QuoteIfNeeded()));

        maskfile = mask.Substring(idx + 1);
      }

      /// <summary>
      /// Searches only the binaries directory, so it works even when the product home is
      /// unavailable. It never returns an empty list: no match throws instead.
      /// </summary>
      [NotNull]
      [PublicAPI]
      public IList<FileSystemPath> FindFilesInProductBinariesDir(
        [NotNull] string mask)
      {
        if (mask == null) throw new ArgumentNullException("mask");

        // get the masks
        FileSystemPath maskdir;
        string maskfile;
        GetMaskDirAndName(mask, out maskdir, out maskfile);
        // get the dir
        var pathLookupDir = GetProductBinariesDir().Combine(maskdir);
        // find some legitimate files
        var files = pathLookupDir.GetChildFiles(maskfile).ToList();
        if (files.IsEmpty())
        {
          var message = string.Format("There are no files matching {0} in the product binaries directory.", mask.QuoteIfNeeded());
          throw new InvalidOperationException(message);
        }
        // compose the result
        return files;
      }

      [NotNull]
      [PublicAPI]
      public IList<FileSystemPath> FindFilesUnderRoot(InstallationSourceDirRoot2 root, [NotNull] string mask, [CanBeNull] AssemblyNameInfo assembly) 
      {
        switch (root)
        {
          case InstallationSourceDirRoot2.ProductBinariesDir:
            return FindFilesInProductBinariesDir(mask);
          case InstallationSourceDirRoot2.ReferencesDirectories:
            // The assembly's subplatform decides which subplatform directories count as
            // legitimate. With no assembly, only the product's own references directory does.
            return FindFilesInReferencesDirectories(mask, assembly != null ? myAllAssembliesXml.GetSubplatformOfAssembly(myAllAssembliesXml.GetProductAssembly(assembly.Name)) : null );
          default:
            throw new ArgumentOutOfRangeException("root", root, "Unexpected root.");
        }
      }

      [NotNull]
      [PublicAPI]
      public FileSystemPath GetRootDirectory(InstallationSourceDirRoot2 root, [CanBeNull] AssemblyNameInfo assembly)
      {
        switch (root)
        {
          case InstallationSourceDirRoot2.ProductBinariesDir:
            return GetProductBinariesDir();
          case InstallationSourceDirRoot2.ReferencesDirectories:
            // Unlike the search above, this returns one subplatform directory, so the subplatform
            // must come from the assembly and cannot default.
            if (assembly == null)
              throw new ArgumentNullException("assembly", "Cannot get subplatform references directory because the assembly is not specified and the subplatform cannot be determined.");
            return GetSubplatformReferencesDir(myAllAssembliesXml.GetSubplatformOfAssembly(myAllAssembliesXml.GetProductAssembly(assembly.Name))); 
          default:
            throw new ArgumentOutOfRangeException("root", root, "Unexpected root.");
        }
      }
    }

    #endregion

    #region InstallerBaseFolders

    /// <summary>
    /// The home directory may be null, which puts the resolver into binaries-only mode; the
    /// binaries directory is required.
    /// </summary>
    public class InstallerBaseFolders
    {
      [CanBeNull] internal readonly FileSystemPath ProductHomeDir;
      [NotNull] internal readonly FileSystemPath ProductBinariesDir;

      public InstallerBaseFolders(FileSystemPath productHomeDir, [NotNull] FileSystemPath productBinariesDir)
      {
        if (productBinariesDir == null) throw new ArgumentNullException("productBinariesDir");

        ProductHomeDir = productHomeDir;
        ProductBinariesDir = productBinariesDir;
      }
    }

    #endregion

    #region Fields

    /// <summary>
    /// Created with no search paths and disposed together with the constructor's lifetime; every
    /// metadata-only assembly load goes through it.
    /// </summary>
    public readonly MetadataLoader MetadataLoader =
      new MetadataLoader(EmptyArray<FileSystemPath>.Instance);

    [NotNull]
    private readonly IApplicationDescriptor myApplicationDescriptor;

    /// <summary>
    /// These three collections, together with the instance map, are assigned together by
    /// CollectInstallers. Null means not yet collected or that the last collection failed.
    /// </summary>
    protected OneToSetMap<Type, object> myMapAssemblyAttributeToInstallers;
    protected OneToSetMap<Type, ITypeAttributeInstaller> myMapTypeAttributeToInstallers;
    protected HashSet<IStaticInstaller> myStaticInstallers;
    /// <summary>
    /// One installer object per installer type, so a type found more than once shares a single
    /// instance.
    /// </summary>
    protected Dictionary<Type, object> myMapInstallerTypeToInstance;

    /// <summary>
    /// Filled on the first GetInstallationData call and never reset, so later changes to the
    /// installer state do not reach the returned data.
    /// </summary>
    [CanBeNull] private InstallationData.InstallationData myInstallationDataCache;
    /// <summary>
    /// Both values can be set once; while the version is null the installer runs in version-neutral
    /// mode.
    /// </summary>
    private string myVsRootSuffix;
    private Version myVsVersion;

    [NotNull]
    [PublicAPI]
    public readonly IList<AssemblyConfiguration> AssemblyConfigurations;

    [NotNull]
    [PublicAPI]
    public readonly string AssemblyConfigurationsString;

    /// <summary>
    /// Fired once per harvest with the merged data before final normalization; whatever handlers
    /// add is deduplicated and validated afterwards.
    /// </summary>
    [NotNull]
    [PublicAPI]
    public readonly ISignal<InstallationData.InstallationData> BeforeInstallationDataHarvestComplete =
      new JetBrains.DataFlow.Signal<InstallationData.InstallationData>("BeforeInstallationDataHarvestComplete");

    /// <summary>
    /// Built on the first PartsCatalogue read, from the configurations resolved in the constructor.
    /// </summary>
    private JetBrains.Util.Lazy.Lazy<IPartsCatalogue> myLazyPartsCatalog;

    #endregion

    #region Construction

    /// <summary>
    /// Order matters: the configurations must be resolved before the resolver and the catalogue
    /// factory, which both depend on the descriptor and the configuration list. The metadata loader
    /// and the assembly resolver are tied to the given lifetime and disposed with it.
    /// </summary>
    public Installer(
      [NotNull] Lifetime lifetime,
      [NotNull] string sAssemblyConfigurations,
      [NotNull] InstallerBaseFolders basefolders)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (sAssemblyConfigurations == null) throw new ArgumentNullException("sAssemblyConfigurations");
      if (basefolders == null) throw new ArgumentNullException("basefolders");

      this.AssemblyConfigurationsString = sAssemblyConfigurations;

      // Verify the lifetime
      lifetime.AssertEverTerminated("Installer FinalLeak");
      lifetime.AddDispose(MetadataLoader);

      // Initialize the application descriptor
      myApplicationDescriptor = JetBrains.Application.ApplicationDescriptor.CreateInstance(AppDomain.CurrentDomain.GetAssemblies());
      this.AssemblyConfigurations = myApplicationDescriptor.AllAssembliesXml.ResolveConfigurations(this.AssemblyConfigurationsString);

      // Enable assembly resolver in the current domain
      // given that the current directory is out directory
      var ar = AssemblyResolver.FromAssembly(Assembly.GetExecutingAssembly());
      // Registered for disposal with the lifetime, so it stays installed only while the lifetime
      // lasts.
      ar.Install(AppDomain.CurrentDomain);
      lifetime.AddDispose(ar);

      // Resolve the source folders
      this.SourceFoldersResolver = new InstallerSourceFoldersResolver(basefolders, myApplicationDescriptor.AllAssembliesXml);

      // Initialize the parts catalogue
      this.myLazyPartsCatalog = Lazy.Of<IPartsCatalogue>(()=> myApplicationDescriptor.CreatePartCatalogForConfiguration(this.AssemblyConfigurations));
    }

    #endregion

    #region Properties

    [NotNull]
    public IApplicationDescriptor ApplicationDescriptor
    {
      get { return myApplicationDescriptor; }
    }

    /// <summary>
    /// True until VsVersion is assigned a non-null value.
    /// </summary>
    public bool IsVsVersionNeutral
    {
      get { return myVsVersion == null; }
    }

    /// <summary>
    /// Reading this triggers installer collection on first use; a failed collection leaves the
    /// field null and this throws.
    /// </summary>
    public Dictionary<Type, object> MapInstallerTypeToInstance
    {
      get
      {
        if (myMapInstallerTypeToInstance == null)
          CollectInstallers();
        if (myMapInstallerTypeToInstance == null)
          throw new InvalidOperationException("Failed to collect the attribute installers.");
        return myMapInstallerTypeToInstance;
      }
    }

    [NotNull]
    public InstallerSourceFoldersResolver SourceFoldersResolver { get; private set; }


    /// <summary>
    /// Major.minor of the version plus the root suffix, e.g. version 10.0.30319 with no suffix
    /// gives "10.0". Throws in version-neutral mode.
    /// </summary>
    [NotNull]
    public string VsHive
    {
      get
      {
        AssertVersionSpecific();
        return VsVersion.ToString(2) + VsRootSuffix;
      }
    }

    [NotNull]
    public string VsRootSuffix
    {
      get
      {
        AssertVersionSpecific();
        // Readable only in version-specific mode; an unset suffix reads as the empty string.
        return myVsRootSuffix ?? "";
      }
      set
      {
        // Once a non-null value is stored, any further assignment throws.
        if (myVsRootSuffix != null)
          throw new InvalidOperationException("This value may be set only once.");

        myVsRootSuffix = value;
      }
    }

    [NotNull]
    public Version VsVersion
    {
      get
      {
        AssertVersionSpecific();
        // Throws in version-neutral mode, so it never returns null.
        return myVsVersion;
      }
      set
      {
        // Must be set before installers are collected, because the affinity filtering in
        // CollectInstallers_Assembly_OfType reads the neutral flag at that time.
        if (myVsVersion != null)
          throw new InvalidOperationException("This value may be set only once.");

        myVsVersion = value;
      }
    }

    #endregion

    #region Exportable stuff

    /// <summary>
    /// Serializes the data with XmlSerializer into the given file; it needs no Installer state.
    /// </summary>
    public static void DumpInstallationData(
      InstallationData.InstallationData data,
      [NotNull] FileSystemPath sRegistryRegistrationDataFile)
    {
      var serializer = new XmlSerializer(typeof(InstallationData.InstallationData));
      sRegistryRegistrationDataFile.WriteStreamExclusive(stream =>serializer.Serialize(stream, data));
    }

    /// <summary>
    /// Loads each product assembly flagged for COM self-registration into the current domain and
    /// registers it with its code base, or unregisters it. An invalid stage is reported only when
    /// the first flagged assembly is reached, so with no flagged assemblies it passes silently.
    /// </summary>
    public void ComSelfRegister(RegistrationStage stage)
    {
      // for all assemblies to be self-registered...
      var ser = new RegistrationServices();
      foreach (ProductAssemblyXml assemblyXml in myApplicationDescriptor.GetProductAssembliesXml(this.AssemblyConfigurations))
      {
        if (assemblyXml.ComSelfRegister)
        {

          // load the assembly
          var assembly = AppDomain.CurrentDomain.Load(assemblyXml.Name);

          switch (stage)
          {
            case RegistrationStage.Register:
              ser.RegisterAssembly(assembly, AssemblyRegistrationFlags.SetCodeBase);
              break;
            case RegistrationStage.Unregister:
              ser.UnregisterAssembly(assembly);
              break;
            default:
              throw new ArgumentOutOfRangeException("stage", stage, "Invalid registration stage.");
          }
        }
      }
    }

    [NotNull]
    public InstallationData.InstallationData GetInstallationData()
    {
      // Harvests at most once per Installer; later calls return the same cached object.
      return myInstallationDataCache ?? (myInstallationDataCache = HarvestInstallationData());
    }

    #endregion

    #region Installation data harvesting

    /// <summary>
    /// Runs over every product assembly of the resolved configurations. The early return makes
    /// repeated calls cheap once all collections exist.
    /// </summary>
    protected void CollectInstallers()
    {
      // already collected?
      if (this.myMapAssemblyAttributeToInstallers != null &&
          myStaticInstallers != null &&
          this.myMapTypeAttributeToInstallers != null)
        return;

      this.myMapAssemblyAttributeToInstallers = new OneToSetMap<Type, object>();
      this.myMapTypeAttributeToInstallers = new OneToSetMap<Type, ITypeAttributeInstaller>();
      myStaticInstallers = new HashSet<IStaticInstaller>();
      myMapInstallerTypeToInstance = new Dictionary<Type, object>();


      // foreach assembly xml
      foreach (ProductAssemblyXml asmXml in this.myApplicationDescriptor.GetProductAssembliesXml(this.AssemblyConfigurations))
      {
        try
        {
          CollectInstallers_Assembly(asmXml);
        }
        catch (Exception ex)
        {
          // Resetting every collection discards partial results, so a later access retries the
          // whole collection instead of using half-filled maps.
          this.myMapAssemblyAttributeToInstallers = null;
          this.myMapTypeAttributeToInstallers = null;
          myStaticInstallers = null;
          myMapInstallerTypeToInstance = null;
          throw new InvalidOperationException(string.Format("Failed to collect installers from the “{0}” assembly. {1}", asmXml.Name, ex.Message), ex);
        }
      }
    }

    /// <summary>
    /// A cheap metadata check comes before any real load, so assemblies that carry none of the
    /// registered attributes are never loaded into the domain. Each (attribute instance, installer)
    /// pair is dispatched through a generic invoker, and after every assembly has been processed,
    /// installers implementing IRequiresCommit may emit aggregated data.
    /// </summary>
    protected void InvokeAssemblyAttributeInstallers([NotNull] InstallationData.InstallationData retval)
    {
      // foreach assembly xml
      foreach (ProductAssemblyXml assemblyXml in this.myApplicationDescriptor.GetProductAssembliesXml(this.AssemblyConfigurations))
      {
        try
        {
          // load metadata for the assembly
          var massembly = LoadMetadataAssembly(assemblyXml);

          // any installer attribute present?
          if (!this.MapAssemblyAttributeToInstallers.Any(attrAndInst => massembly.HasCustomAttribute(attrAndInst.Key.FullName))) continue;

          // load the assembly
          var assembly = AppDomain.CurrentDomain.Load(assemblyXml.Name);

          // create the tuples
          var tuples =
            (from attrAndInst in this.MapAssemblyAttributeToInstallers
            from attr in assembly.GetCustomAttributes(attrAndInst.Key, false)
            from installer in attrAndInst.Value
            select new { Attr = attr, Installer = installer, AttrType = attrAndInst.Key }
          ).ToList();
          // foreach tuple...
          foreach (var tuple in tuples)
          {
            try
            {
              // call the instance installer
              var invoker = (IInvokeAttributeInstaller) Activator.CreateInstance(typeof(InvokeAttributeInstaller<>).MakeGenericType(tuple.AttrType));
              var idata = invoker.InvokeAssemblyAttributeInstaller(tuple.Installer, this, assembly, tuple.Attr);
              if (idata != null)
                retval.MergeWith(idata);
            }
            catch (Exception ex)
            {
              var exInner =
                new InvalidOperationException(
                  string.Format(
                    "The IAssemblyAttributeInstaller instance installer failed to emit the installation data. " +
                    ex.Message), ex);
              throw exInner;
            }
          }
        }
        catch (Exception ex)
        {
          // Also wraps the inner installer failures, so every error surfaces nested under the name
          // of the assembly being processed.
          throw new InvalidOperationException(string.Format("Failed to process the “{0}” assembly. {1}", assemblyXml.Name, ex.Message), ex);
        }
      }

      // some installer instances might require a commit call
      foreach (var attrAndInst in this.MapAssemblyAttributeToInstallers)
        foreach (var installer in attrAndInst.Value)
        {
          // The commit pass runs only after all assemblies, letting an installer combine what it
          // saw across the whole product.
          var install_reqCommit = installer as IRequiresCommit;
          if (install_reqCommit == null)
            continue;

          try
          {
            var idata = install_reqCommit.Commit(this);
            if (idata != null)
              retval.MergeWith(idata);
          }
          catch (Exception ex)
          {
            var exInner = new InvalidOperationException(
              "IRequiresCommit instance installer failed to commit it's results. " + ex.Message, ex);
            throw exInner;
          }
        }
    }

    /// <summary>
    /// Same two-step pattern as the assembly pass: every type's metadata is checked first, and the
    /// assembly is loaded and reflected over only when some type carries a registered attribute.
    /// Each pair of type attribute and installer yields one InstallInstance call.
    /// </summary>
    protected void InvokeTypeAttributeInstallers([NotNull] InstallationData.InstallationData retval)
    {
      // foreach assembly xml
      foreach (ProductAssemblyXml assemblyXml in this.myApplicationDescriptor.GetProductAssembliesXml(this.AssemblyConfigurations))
      {
        try
        {
          // load metadata for the assembly
          var massembly = LoadMetadataAssembly(assemblyXml);

          // any installer attribute present?
          if (!this.MapTypeAttributeToInstallers.Any(attrAndInst => massembly.GetTypes().Any(type => type.HasCustomAttribute(attrAndInst.Key.FullName)))) continue;

          // load the assembly
          var assembly = AppDomain.CurrentDomain.Load(assemblyXml.Name);

          // select a list of tuples
          var tuples = 
            (from attrAndInst in this.MapTypeAttributeToInstallers
            from type in assembly.GetTypes()
            from attr in type.GetCustomAttributes(attrAndInst.Key, false)
            from installer in attrAndInst.Value
            select new { Attr = attr, Installer = installer, Type = type }
          ).ToList();
          // foreach such tuple...
          foreach (var tuple in tuples)
          {
            try
            {
              // call the installer
              var idata = tuple.Installer.InstallInstance(this, tuple.Type, tuple.Attr);
              if (idata != null) retval.MergeWith(idata);
            }
            catch (Exception exInstall)
            {
              var exInner =
                new InvalidOperationException(
                  string.Format(
                    "The ITypeAttributeInstaller instance installer failed to emit the installation data. " +
                    exInstall.Message), exInstall);
              throw exInner;
            }
          }
        }
        catch (Exception ex)
        {
          throw new InvalidOperationException(string.Format("Failed to process the “{0}” assembly. {1}", assemblyXml.Name, ex.Message), ex);
        }
      }
    }

    /// <summary>
    /// Unlike the attribute passes, installer exceptions are not wrapped here and propagate
    /// unchanged.
    /// </summary>
    protected void InvokeStaticInstallers([NotNull] InstallationData.InstallationData total)
    {
      foreach (IStaticInstaller installer in this.StaticInstallers)
      {
        var retval = installer.InstallStatic(this);
        if (retval != null)
          total.MergeWith(retval);
      }
    }

    #endregion

    #region Lazy components

    /// <summary>
    /// Each of these accessors collects all installer kinds on first use and throws if collection
    /// did not produce the collection.
    /// </summary>
    protected OneToSetMap<Type, object> MapAssemblyAttributeToInstallers
    {
      get
      {
        if (myMapAssemblyAttributeToInstallers == null)
          CollectInstallers();
        if (myMapAssemblyAttributeToInstallers == null)
          throw new InvalidOperationException("Failed to collect the assembly attribute installers.");
        return myMapAssemblyAttributeToInstallers;
      }
    }

    protected HashSet<IStaticInstaller> StaticInstallers
    {
      get
      {
        if (myStaticInstallers == null)
          CollectInstallers();
        if (myStaticInstallers == null)
          throw new InvalidOperationException("Failed to collect the static installers.");
        return myStaticInstallers;
      }
    }

    protected OneToSetMap<Type, ITypeAttributeInstaller> MapTypeAttributeToInstallers
    {
      get
      {
        if (myMapTypeAttributeToInstallers == null)
          CollectInstallers();
        if (myMapTypeAttributeToInstallers == null)
          throw new InvalidOperationException("Failed to collect the type attribute installers.");
        return myMapTypeAttributeToInstallers;
      }
    }
    
    #endregion

    #region Helpers

    /// <summary>
    /// A non-generic entry point, so code that knows the attribute type only as a Type value can
    /// still call the typed installer interface.
    /// </summary>
    private interface IInvokeAttributeInstaller
    {
      InstallationData.InstallationData InvokeAssemblyAttributeInstaller(
        [NotNull] object instance,
        [NotNull] Installer installer,
        [NotNull] Assembly assembly,
        [NotNull] object attribute);
    }

    private class InvokeAttributeInstaller<TAttribute> : IInvokeAttributeInstaller where TAttribute : Attribute
    {
      #region IInvokeAttribute implementation

      InstallationData.InstallationData IInvokeAttributeInstaller.InvokeAssemblyAttributeInstaller(
        [NotNull] object instance,
        [NotNull] Installer installer,
        [NotNull] Assembly assembly,
        [NotNull] object attribute)
      {
        if (instance == null) throw new ArgumentNullException("instance");
        if (installer == null) throw new ArgumentNullException("installer");
        if (assembly == null) throw new ArgumentNullException("assembly");
        if (attribute == null) throw new ArgumentNullException("attribute");

        // The type is registered under the attribute it declares in its
        // AssemblyAttributeInstallerAttribute, but it is never checked against this interface
        // until invocation.
        var castedInstance = instance as IAssemblyAttributeInstaller<TAttribute>;
        if (castedInstance == null)
        {
          var exInner = new
            InvalidOperationException(
              "The attribute installer instance does not implement the correct installer interface.");
          throw exInner;
        }

        var castedAttribute = attribute as TAttribute;
        if (castedAttribute == null)
        {
          var exInner = new
            InvalidOperationException("The attribute is not of the correct type.");
          throw exInner;
        }

        return castedInstance.Install(installer, assembly, castedAttribute);
      }

      #endregion
    }

    /// <summary>
    /// Guards every version-specific property; it throws while VsVersion is unset.
    /// </summary>
    private void AssertVersionSpecific()
    {
      if (this.IsVsVersionNeutral)
        throw new InvalidOperationException("The installer is running in VS-version-neutral mode.");
    }

    /// <summary>
    /// Finds types carrying TAttribute through metadata, and only then loads the real assembly.
    /// That load goes through the ref parameter, so the three passes of one assembly share a single
    /// load, and an assembly without installers is never loaded. Single throws if a type carries
    /// TAttribute more than once.
    /// </summary>
    private void CollectInstallers_Assembly_OfType<TAttribute, TInstaller>([NotNull] AssemblyNameXml assemblyxml, ref Assembly assembly, [NotNull] Action<TAttribute, TInstaller> onInstaller) where TAttribute : InstallerAttributeBase where TInstaller : class
    {
      var mass = LoadMetadataAssembly(assemblyxml);
      // iterate over types, find ones nesting attribute of type TAttribute
      foreach (var mtype in mass.GetTypes().Where(mtype => mtype.GetCustomAttributes(typeof(TAttribute).FullName).Count > 0))
      {
        // load the assembly if not loaded yet
        if (assembly == null)
          assembly = AppDomain.CurrentDomain.Load(assemblyxml.Name);

        // instantiate the installer object
        var type = assembly.GetType(mtype.FullyQualifiedName, true);
        var attr = (TAttribute) type.GetCustomAttributes(typeof(TAttribute), false).Single();

        // check the VS version affinity
        var installerVsVersionAffinity = attr.VsVersionAffinity;
        // Neutral installers are kept only in neutral mode and Specific ones only when a version
        // is set; any other affinity value passes both checks.
        if (installerVsVersionAffinity == InstallerVsVersionAffinity.Neutral && !IsVsVersionNeutral)
          continue;
        if (installerVsVersionAffinity == InstallerVsVersionAffinity.Specific && IsVsVersionNeutral)
          continue;

        var installer = CreateInstallerInstance<TInstaller>(type);
        onInstaller.Invoke(attr, installer);
      }
    }

    /// <summary>
    /// The three passes share the lazily loaded assembly and the instance cache, so one class
    /// marked for several installer kinds yields one object.
    /// </summary>
    private void CollectInstallers_Assembly([NotNull] AssemblyNameXml assemblyxml)
    {
      Assembly assembly = null;

      CollectInstallers_Assembly_OfType<AssemblyAttributeInstallerAttribute, object>(assemblyxml, ref assembly, (attr, installer) => myMapAssemblyAttributeToInstallers.Add(attr.AttributeToInstall, installer));

      CollectInstallers_Assembly_OfType<TypeAttributeInstallerAttribute, ITypeAttributeInstaller>(assemblyxml, ref assembly, (attr, installer) => myMapTypeAttributeToInstallers.Add(attr.AttributeToInstall, installer));

      CollectInstallers_Assembly_OfType<StaticInstallerAttribute, IStaticInstaller>(assemblyxml, ref assembly, (attr, installer) => myStaticInstallers.Add(installer));
    }

    /// <summary>
    /// Requires a constructor that Activator.CreateInstance can call with no arguments. A type that
    /// does not implement T throws and is not cached; an already cached instance of the wrong kind
    /// would fail at the final cast.
    /// </summary>
    private T CreateInstallerInstance<T>(Type typeInstaller) where T : class
    {
      object installer;
      if (!myMapInstallerTypeToInstance.TryGetValue(typeInstaller, out installer))
      {
        // instantiate
        var obj = Activator.CreateInstance(typeInstaller);

        // downcast
        installer = obj as T;

        // ensure the installer
        if (installer == null)
          throw new InvalidOperationException(
            string.Format("The installer object of type “{0}” does not implement the required “{1}” interface.",
              typeInstaller.FullName, typeof(T).FullName));

        // save the instance
        myMapInstallerTypeToInstance.Add(typeInstaller, installer);
      }
      return (T) installer;
    }

    /// <summary>
    /// The static installers run first, then the assembly-attribute and type-attribute passes, all
    /// merging into one container. Deduplication and validation run both before and after the
    /// signal, so handlers receive normalized data and anything they add is normalized again.
    /// </summary>
    [NotNull]
    private InstallationData.InstallationData HarvestInstallationData()
    {
      // create the common data container
      var retval = new InstallationData.InstallationData();

      // first pass, collect the static installers' results
      this.InvokeStaticInstallers(retval);

      // second pass, collect assembly attributes' results
      this.InvokeAssemblyAttributeInstallers(retval);

      // third pass, collect type attributes' results
      this.InvokeTypeAttributeInstallers(retval);

      // remove duplicates
      retval.RemoveDuplicates();

      // assert normalized results
      retval.AssertValid();

      // broadcast the signal before the final normalization
      BeforeInstallationDataHarvestComplete.Fire(retval);

      // remove duplicates
      retval.RemoveDuplicates();

      // assert normalized results
      retval.AssertValid();
      return retval;
    }

    [NotNull]
    private IMetadataAssembly LoadMetadataAssembly([NotNull] AssemblyNameXml assemblyxml)
    {
      if (assemblyxml == null) throw new ArgumentNullException("assemblyxml");
      // Product assemblies are looked up in the directory of the executing assembly's code base
      // and loaded as metadata only, without executing them.
      return this.MetadataLoader.LoadFrom(new FileSystemPath(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath).Directory.FindAssemblyFile(assemblyxml.Name), JetFunc<AssemblyNameInfo>.False);
    }

    #endregion

    /// <summary>
    /// The first read builds the catalogue for the resolved configurations; later reads reuse it.
    /// </summary>
    [NotNull]
    public IPartsCatalogue PartsCatalogue
    {
      get { return myLazyPartsCatalog.Value; }
    }
  }
}
