/*
 * Components that produce parts of a Visual Studio package assembly build. EmitResXDataNodesToFile
 * gathers the data nodes from every IEmitResXDataNodes emitter into one Resources.resx in the
 * output folder and reports it as a single MSBuild EmbeddedResource item. BitmapResourceAllocator
 * hands out numbered bitmap resource ids until it is frozen. ProductIconClassesIndex resolves an
 * icon type name to its CompiledIconId, but only where the icon's assembly is visible from the
 * assembly that uses it. VsPackageAssemblyEmitterIconManager wraps a themed icon manager over the
 * same parts catalogue, with the generic theme picked from the Visual Studio version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using JetBrains.Annotations;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Threading;
using JetBrains.UI.Icons;
using JetBrains.VsIntegration.Application;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.Util;
using JetBrains.UI.Resources;
using JetBrains.Util.Caches;
using JetBrains.VsIntegration.Install.VsPackageAssembly;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  /// <summary>
  /// All resource work happens in the constructor, so the resx file exists on disk once the
  /// component is built, and CommitToMsbuildItems only hands back the stored item.
  /// </summary>
  [VsPackageAssemblyEmitterComponent]
  public class EmitResXDataNodesToFile : IEmitMsbuildItems
  {
    /// <summary>
    /// Built once in the constructor; it is the only item this emitter ever reports.
    /// </summary>
    private readonly MsbuildItem myMsbuildItem;
    private static readonly string ItemEmbeddedResource = "EmbeddedResource";
    private static readonly string LogicalNameResx = "Resources.resources";
    private static readonly string MetaAutoGen = "AutoGen";
    /// <summary>
    /// Metadata key whose value, Resources.resources, sets the logical manifest name of the
    /// embedded resource.
    /// </summary>
    private static readonly string MetaLogicalName = "LogicalName";
    private static readonly string ResxFileName = "Resources.resx";

    public EmitResXDataNodesToFile([NotNull] IEnumerable<IEmitResXDataNodes> resxemitters, [NotNull] VsPackageAssemblyEmitterParameters parameters)
    {
      if (resxemitters == null)
        throw new ArgumentNullException("resxemitters");

      if (parameters == null)
        throw new ArgumentNullException("parameters");

      Logger.LogMessage("Collecting ResX data nodes and writing them to the common resources file.");

      var filePath = parameters.EmitOutputFolder.Combine(ResxFileName);

      filePath.WriteStream(stream =>
      {
        // Nodes from all emitters go into one writer in the order the emitters are enumerated, and
        // disposing the writer inside the stream callback completes the resx before the stream is
        // released.
        using (var writer = new ResXResourceWriter(stream))
          foreach (var data in resxemitters.SelectMany(emitter => emitter.CommitToResX()))
            writer.AddResource(data);
      });

      // The item spec is relative to the output folder, so for an output folder "out" the item is
      // just "Resources.resx". AutoGen is set to "True".
      myMsbuildItem = new MsbuildItem(ItemEmbeddedResource, filePath.ConvertToRelativePath(parameters.EmitOutputFolder).FullPath, new Dictionary<string, string>
      {
        {MetaAutoGen, bool.TrueString},
        {MetaLogicalName, LogicalNameResx}
      });
    }

    IEnumerable<MsbuildItem> IEmitMsbuildItems.CommitToMsbuildItems()
    {
      return new[] { myMsbuildItem };
    }
  } // type EmitResXDataNodesToFile

  /// <summary>
  /// One allocated bitmap resource: the icon, its numeric resource id and its kind, plus the
  /// allocator that produced it.
  /// </summary>
  public class BitmapResource
  {
    [NotNull] private readonly BitmapResourceAllocator myOwner;
    [NotNull] public readonly IconId Bitmap;
    public readonly int ResourceID;
    public readonly VsBitmapResourceKind ResourceKind;

    internal BitmapResource([NotNull] BitmapResourceAllocator owner, int resourceId, [NotNull] IconId bitmap, VsBitmapResourceKind resourceKind)
    {
      if (owner == null) throw new ArgumentNullException("owner");
      if (bitmap == null) throw new ArgumentNullException("bitmap");
      myOwner = owner;
      ResourceID = resourceId;
      Bitmap = bitmap;
      ResourceKind = resourceKind;
    }

    /// <summary>
    /// Compared by reference, so a resource is matched only to the allocator instance that created
    /// it.
    /// </summary>
    public bool IsAllocatedBy([NotNull] BitmapResourceAllocator bitmapResourceAllocator)
    {
      if (bitmapResourceAllocator == null)
        throw new ArgumentNullException("bitmapResourceAllocator");
      // This returns true when the resource belongs to the allocator given,
      // and false when it belongs to a different allocator.
      return Owner == bitmapResourceAllocator;
    }

    internal BitmapResourceAllocator Owner { get { return myOwner; } }
  } // type BitmapResource

  /// <summary>
  /// Resource ids are given out in allocation order, and one (icon, kind) pair always keeps the
  /// same id.
  /// </summary>
  [VsPackageAssemblyEmitterComponent]
  public class BitmapResourceAllocator
  {
    [NotNull] private readonly List<BitmapResource> myResources = new List<BitmapResource>();
    /// <summary>
    /// Once set by Freeze, Allocate refuses every call, including calls that would only return an
    /// existing resource.
    /// </summary>
    private bool myIsFrozen;

    [NotNull]
    public IList<BitmapResource> Resources
    {
      // Each call returns a new read-only wrapper over the live list, so resources allocated later
      // also show up through a wrapper taken earlier.
      get { return new ReadOnlyList<BitmapResource>(myResources); }
    }

    /// <summary>
    /// Allocates bitmap. Use the <see cref="BitmapResource.ResourceID"/> property of the result to get the allocated id.
    /// </summary>
    [NotNull]
    public BitmapResource Allocate([NotNull] IconId bmp, VsBitmapResourceKind reskind)
    {
      if (bmp == null) throw new ArgumentNullException("bmp");
      if (myIsFrozen) throw new InvalidOperationException("The object is frozen.");
      // A linear search for an existing entry with the same icon and kind; a match is returned as
      // is, so asking twice does not take a new id.
      var result = myResources.Where(res => res.Bitmap == bmp && res.ResourceKind == reskind).FirstOrDefault();
      if (result != null)
        return result;
      // Ids follow the list count from the base id: with base 256, the first new resource gets
      // 256, the second 257, and so on. Because nothing is ever removed, ids stay unique.
      result = new BitmapResource(this, myResources.Count + VsPackageAssemblyConstants.BitmapResourceBaseId, bmp, reskind);
      myResources.Add(result);
      return result;
    }

    public void Freeze()
    {
      myIsFrozen = true;
    }
  } // type BitmapResourceAllocator

  /// <summary>
  /// An MSBuild item: item type name, item spec and a metadata dictionary, which is stored without
  /// copying.
  /// </summary>
  public class MsbuildItem
  {
    [NotNull]
    public readonly string ItemName;

    [NotNull]
    public readonly string ItemSpec;

    [NotNull]
    public readonly IDictionary<string, string> Metadata;

    public MsbuildItem([NotNull] string itemName, [NotNull] string itemSpec)
      : this(itemName, itemSpec, new Dictionary<string, string>()) { }

    public MsbuildItem([NotNull] string itemName, [NotNull] string itemSpec, [NotNull] IDictionary<string, string> metadata)
    {
      // An empty name or spec throws ArgumentNullException, the same as a null one.
      if (StringUtil.IsEmpty(itemName))
        throw new ArgumentNullException("itemName");
      if (StringUtil.IsEmpty(itemSpec))
        throw new ArgumentNullException("itemSpec");
      if (metadata == null)
        throw new ArgumentNullException("metadata");

      this.ItemName = itemName;
      this.ItemSpec = itemSpec;
      this.Metadata = metadata;
    }
  } // type MsbuildItem

  /// <summary>
  /// Fixed numeric ids used when the package assembly's resources are emitted.
  /// </summary>
  public static class VsPackageAssemblyConstants
  {
    /// <summary>
    /// First id given by BitmapResourceAllocator; see Allocate.
    /// </summary>
    public static readonly int BitmapResourceBaseId = 256;
    public static readonly int CtoResourceId = 2007;
    public static readonly int PackageLoadKeyResourceId = 666;
    public static readonly uint IdBmpSplash = 240;
    public static readonly uint IdIcoLogoForAboutbox = 241;

    /// <summary>
    /// Resolves the VS version to the appropriate generic icon theme, e. g., <see cref="GenericIconThemeAspect.Color"/>
    /// for VS 2010 and <see cref="GenericIconThemeAspect.Gray"/> for VS 2011.
    /// </summary>
    [NotNull]
    public static IconThemeAspect GetDefaultGenericIconThemeForVs([NotNull] Version vsVersion2, bool isDarkTheme = false)
    {
      if (vsVersion2 == null)
        throw new ArgumentNullException("vsVersion2");

      // Only major version 11 gets a gray theme. Major 10 gives Color, 11 gives Gray (or GrayDark
      // when isDarkTheme is true), and 12 gives Color again.
      return vsVersion2.Major != 11 ? GenericIconThemeAspect.Color : (!isDarkTheme ? GenericIconThemeAspect.Gray : GenericIconThemeAspect.GrayDark);
    }
  } // type VsPackageAssemblyConstants

  /// <summary>
  /// Marks the components that make up the package assembly emitter.
  /// </summary>
  public class VsPackageAssemblyEmitterComponentAttribute : ComponentAttribute
  {
  }

  /// <summary>
  /// Input paths for the emitter components. Every argument is required, and the lists are stored
  /// as passed, not copied.
  /// </summary>
  public class VsPackageAssemblyEmitterParameters
  {
    [NotNull] public readonly IList<FileSystemPath> CsprojImports;
    [NotNull] public readonly FileSystemPath EmitOutputFolder;
    [NotNull] public readonly FileSystemPath ProductBinariesDir;
    [NotNull] public readonly FileSystemPath VsActionIdStoreFile;
    [NotNull]
    public readonly List<FileSystemPath> VsMenuDefFiles;

    public VsPackageAssemblyEmitterParameters([NotNull] FileSystemPath emitOutputFolder, [NotNull] FileSystemPath productBinariesDir,
      [NotNull] IList<FileSystemPath> csprojImports,
      [NotNull] FileSystemPath pathVsActionIdStoreFile,
      [NotNull] List<FileSystemPath> vsmenudef)
    {
      if (emitOutputFolder == null) throw new ArgumentNullException("emitOutputFolder");
      if (productBinariesDir == null) throw new ArgumentNullException("productBinariesDir");
      if (csprojImports == null) throw new ArgumentNullException("csprojImports");
      if (pathVsActionIdStoreFile == null) throw new ArgumentNullException("pathVsActionIdStoreFile");
      if (vsmenudef == null) throw new ArgumentNullException("vsmenudef");
      ProductBinariesDir = productBinariesDir;
      CsprojImports = csprojImports;
      VsActionIdStoreFile = pathVsActionIdStoreFile;
      VsMenuDefFiles = vsmenudef;
      EmitOutputFolder = emitOutputFolder;
    }
  } // type VsPackageAssemblyEmitterParameters

  /// <summary>
  /// Icon lookups are limited by assembly references, so a type may only use icons from its own
  /// assembly or from assemblies it references.
  /// </summary>
  [VsPackageAssemblyEmitterComponent]
  public class ProductIconClassesIndex
  {
    /// <summary>Maps product icon type full names to the logical identity</summary>
    [NotNull] private readonly IDictionary<string, CompiledIconId> myMapAllIcons;
    /// <summary>Maps assembly name to product icon types
    /// in this assembly and all assemblies in references</summary>
    [NotNull] private readonly IDictionary<AssemblyNameInfo, IDictionary<string, CompiledIconId>> myMapReachableIcons;
    /// <summary>
    /// Reverse lookup used only to name the assembly that declares an icon in the missing-reference
    /// error.
    /// </summary>
    [NotNull] private readonly IDictionary<CompiledIconId,AssemblyNameInfo> myMapIconToItsAssembly=new Dictionary<CompiledIconId, AssemblyNameInfo>();

    public ProductIconClassesIndex([NotNull] IPartsCatalogue catalog)
    {
      if (catalog == null) throw new ArgumentNullException("catalog");

      Logger.LogMessage("Building icon index.");

      //HashSet of AssemblyNameInfo
      var hsetAllAssemblies = new JetHashSet<AssemblyNameInfo>(catalog.GetAssemblies().Select(ass => ass.AssemblyName));

      // Despite its name, this maps each catalog assembly to the catalog assemblies it references.
      var mapAssemblyToReferencingAssemblies = new OneToSetMap<AssemblyNameInfo, AssemblyNameInfo>();

      foreach (var assembly in catalog.GetAssemblies())
      {
        IMetadataAssembly loadFrom;
        // Each assembly gets a new metadata loader with no extra search paths, and the loader is
        // disposed right after its reference list is read.
        using (var metadataLoader = new MetadataLoader(new FileSystemPath[]{}))
        {
          loadFrom = metadataLoader.LoadFrom(assembly.Location, JetFunc<AssemblyNameInfo>.False);
          mapAssemblyToReferencingAssemblies.AddRange(loadFrom.AssemblyName, hsetAllAssemblies.Intersect(loadFrom.ReferencedAssembliesNames));
        }
      }

      // Flips the map above: the key is a referenced assembly and the values are the catalog
      // assemblies that reference it directly.
      var mapAssemblyReferencedBy = new OneToSetMap<AssemblyNameInfo, AssemblyNameInfo>();

      //Create a map that maps an assembly to all the assemblies that reference it
      foreach(var kvp in mapAssemblyToReferencingAssemblies)
      {
        foreach (var i in kvp.Value)
          mapAssemblyReferencedBy.Add(i,kvp.Key);
      }

      myMapReachableIcons = new Dictionary<AssemblyNameInfo, IDictionary<string, CompiledIconId>>();
      myMapAllIcons = new Dictionary<string, CompiledIconId>();
      foreach (var partType in catalog.GetPartsWithAttribute<CompiledIconClassAttribute>())
      {
        // With OnError.Throw, a part type carrying the attribute whose id cannot be read stops the
        // whole index build.
        CompiledIconId iconId = CompiledIconClassAttribute.TryGetCompiledIconClassId(partType, OnError.Throw);

        // Dictionary.Add throws when two icon types share one full name, or when two types give
        // the same CompiledIconId on the next line.
        myMapAllIcons.Add(partType.FullName, iconId);
        myMapIconToItsAssembly.Add(iconId, partType.Assembly.AssemblyName);
        // create logical index
        // iconId can be implemented by: an assembly where it is declared and in all assemblies which reference it directly or indirectly
        foreach (var impl in CollectionUtil.Concat(mapAssemblyReferencedBy[partType.Assembly.AssemblyName], partType.Assembly.AssemblyName))
          myMapReachableIcons.GetOrCreateValue(impl, () => new Dictionary<string, CompiledIconId>()).Add(partType.FullName, iconId);
      }
    }

    /// <summary>
    /// The second parameter, used only for error reporting, specifies a string which describes the user of the icon
    /// (not the icon). I. e., it's not an icon name or anything like this.
    /// </summary>
    [NotNull]
    public CompiledIconId GetIconId([NotNull] string sIconTypeFullName, [NotNull] AssemblyNameInfo assemblyUsage, [NotNull] string sReferencingObjectName)
    {
      if (sIconTypeFullName == null) throw new ArgumentNullException("sIconTypeFullName");
      if (assemblyUsage == null) throw new ArgumentNullException("assemblyUsage");
      if (sReferencingObjectName == null) throw new ArgumentNullException("sReferencingObjectName");
      // The formatted string names the assembly that has no entry in the reachable-icons map.
      var assemblyIcons = myMapReachableIcons.GetValue(assemblyUsage, string.Format("The assembly with {0} does not have any icons available in itself or referenced assemblies.", sReferencingObjectName));
      // Success needs the icon type to be reachable from the using assembly, not just to exist
      // somewhere.
      var id = assemblyIcons.TryGetValue(sIconTypeFullName);
      if (id != null)
        return id;
      var otherId =  myMapAllIcons.TryGetValue(sIconTypeFullName);
      // The type exists but is not reachable from the using assembly, so the error names the
      // icon's declaring assembly as the likely missing reference.
      if (otherId != null)
          throw new InvalidOperationException(string.Format("Unresolved icon {0} referenced by the {1} in assembly {2}. Are you missing an assembly reference to {3}?", myMapAllIcons[sIconTypeFullName].IconName.QuoteIfNeeded(), sReferencingObjectName,assemblyUsage.Name.QuoteIfNeeded(), myMapIconToItsAssembly.TryGetValue(otherId)));
      // No assembly in the catalog declares an icon type with this name.
      throw new InvalidOperationException(string.Format("There is no icon in the product identified by the type {0} in the {1} in {2} assembly.", sIconTypeFullName, sReferencingObjectName, assemblyUsage.Name.QuoteIfNeeded()));

    }
  } // type ProductIconClassesIndex

  /// <summary>
  /// Stands in for the IDE icon manager while emitting, and passes every interface member through
  /// to an inner ThemedIconManager.
  /// </summary>
  [VsPackageAssemblyEmitterComponent]
  public class VsPackageAssemblyEmitterIconManager : IThemedIconManager
  {
    [NotNull] private readonly IThemedIconManager myIconManager;

    /// <summary>
    /// The inner manager, the catalogue set and the icon id owner all share the lifetime passed in.
    /// </summary>
    public VsPackageAssemblyEmitterIconManager(Lifetime lifeComponentsGuarded, IThreading threading, ILogger logger, IPartsCatalogue catalog, IVsEnvironmentInformation vsEnvironmentInformation)
    {
      var lifetime = lifeComponentsGuarded;
      var catalogueSet = new PartsCatalogueSet(lifeComponentsGuarded);
      // The set holds only the emitter's own catalogue, so only compiled icons from those parts
      // can be resolved.
      catalogueSet.Add(new[] { catalog });
      IIconIdOwner iconIdOwner = new CompiledIconIdOwner(lifetime, catalogueSet, threading, logger);

      myIconManager = new ThemedIconManager(lifeComponentsGuarded, threading, ThemedIconManager.IconIdOwnersMap.Create(lifeComponentsGuarded, new[] { iconIdOwner }), logger, null);

      // The theme is a single aspect chosen from the Visual Studio version with the dark flag left
      // at false, so major version 11 gets Gray and every other version gets Color.
      myIconManager.CurrentIconTheme.Value = IconTheme.FromSingleAspect(VsPackageAssemblyConstants.GetDefaultGenericIconThemeForVs(vsEnvironmentInformation.VsVersion4));
    }

    IThemedIconManagerRawApi IThemedIconManager.GetRawApi()
    {
      return myIconManager.GetRawApi();
    }

    IProperty<IconTheme> IThemedIconManager.CurrentIconTheme
    {
      get { return myIconManager.CurrentIconTheme; }
    }

    ThemedIconManagerIcons IThemedIconManager.Icons
    {
      get { return myIconManager.Icons; }
    }
  } // type VsPackageAssemblyEmitterIconManager
} // namespace JetBrains.VsIntegration.Install.VsPackageAssembly
