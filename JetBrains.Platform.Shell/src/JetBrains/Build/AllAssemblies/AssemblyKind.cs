namespace JetBrains.Build.AllAssemblies
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Globalization;
  using System.Linq;
  using System.Text;
  using Application;
  using Application.Install;
  using JetBrains.Annotations;
  using JetBrains.Metadata.Utils;
  using Util;
  using Util.Reflection;

  /// <summary>
  /// Represents a kind of product assemblies.
  /// </summary>
  [TypeConverter(typeof(AssemblyKindConverter))]
  public class AssemblyKind : IEquatable<AssemblyKind>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyKind"/> class.
    /// </summary>
    /// <param name="baseKind">The base kind.</param>
    /// <param name="sAdditionalPath">The additional path.</param>
    internal AssemblyKind(KindBase baseKind, [CanBeNull] string sAdditionalPath)
    {
      // The constructor checks nothing; the pairing of base kind and additional path is only
      // enforced later, in ResolveFolder.
      this.BaseKind = baseKind;
      this.AdditionalPath = sAdditionalPath;
    }

    /// <summary>
    /// Gets the display name for the assembly kind.
    /// </summary>
    /// <value>The display name.</value>
    [NotNull]
    public string DisplayName
    {
      get
      {
        // Platform kinds are named by their sub-platform, so a platform "X" shows as "X
        // References"; a missing path shows as "Unknown References".
        if (this.BaseKind == AssemblyKind.KindBase.PlatformReferences)
        {
          return (this.AdditionalPath ?? "Unknown") + " References";
        }

        // Other kinds split the enum name before each capital after the first, so GacReferences
        // becomes "Gac References".
        StringBuilder builder = new StringBuilder();
        foreach (char c in this.BaseKind.ToString())
        {
          if (char.IsUpper(c) && builder.Length > 0)
          {
            builder.Append(' ');
          }

          builder.Append(c);
        }

        return builder.ToString();
      }
    }

    /// <summary>
    /// Encloses any kind of GAC references to install.
    /// </summary>
    [NotNull]
    public static readonly AssemblyKind GacReferences = new AssemblyKind(KindBase.GacReferences, null);

    /// <summary>
    /// Encloses assemblies with product binaries to install.
    /// </summary>
    [NotNull]
    public static readonly AssemblyKind ProductBinaries = new AssemblyKind(KindBase.ProductBinaries, null);

    /// <summary>
    /// Encloses assemblies with product references to install.
    /// </summary>
    [NotNull]
    public static readonly AssemblyKind ProductReferences = new AssemblyKind(KindBase.ProductReferences, null);

    /// <summary>
    /// The kind base.
    /// </summary>
    public readonly KindBase BaseKind;

    /// <summary>
    /// Any additional information used to distinguish assembly kinds
    /// (e.g. subplatforms when the designated assembly kind is PlatformReferences).
    /// </summary>
    [CanBeNull]
    public readonly string AdditionalPath;

    /// <summary>
    /// Gets all installable assemblies kinds installable by the specified installer.
    /// </summary>
    /// <param name="installer">The installer.</param>
    /// <returns>All supported products.</returns>
    [NotNull]
    public static IEnumerable<AssemblyKind> AllInstallableKinds([NotNull] Installer installer)
    {
      if (installer == null)
      {
        throw new ArgumentNullException("installer");
      }

      // The installer is only a route to its descriptor's assembly metadata; the overload below
      // does the work.
      return AllInstallableKinds(installer.ApplicationDescriptor.AllAssembliesXml);
    }

    /// <summary>
    /// Gets all installable assemblies kinds installable by the specified installer.
    /// </summary>
    /// <param name="allassemblies">The product descriptor.</param>
    /// <returns>All supported products.</returns>
    [NotNull]
    public static IEnumerable<AssemblyKind> AllInstallableKinds([NotNull] AllAssembliesXml allassemblies)
    {
      if (allassemblies == null)
      {
        throw new ArgumentNullException("allassemblies");
      }

      // GacReferences is left out here, unlike in AllKinds, so GAC entries are never listed as an
      // installable kind.
      return new AssemblyKind[] { ProductBinaries, ProductReferences }.Concat(AllPlatformReferences(allassemblies));
    }

    /// <summary>
    /// Gets all assemblies kinds supported by the specified products descriptor.
    /// </summary>
    /// <param name="allassemblies">All assemblies metada.</param>
    /// <returns>All supported products.</returns>
    [NotNull]
    public static IEnumerable<AssemblyKind> AllKinds([NotNull] AllAssembliesXml allassemblies)
    {
      if (allassemblies == null)
      {
        throw new ArgumentNullException("allassemblies");
      }

      return new AssemblyKind[] { ProductBinaries, ProductReferences, GacReferences }.Concat(AllPlatformReferences(allassemblies));
    }

    /// <summary>
    /// Gets platform references supported by the specified product descriptor.
    /// </summary>
    /// <param name="allassemblies">The product descriptor.</param>
    /// <returns>All platform references.</returns>
    [NotNull]
    public static IEnumerable<AssemblyKind> AllPlatformReferences([NotNull] AllAssembliesXml allassemblies)
    {
      if (allassemblies == null)
      {
        throw new ArgumentNullException("allassemblies");
      }

      // One kind is made per platform-references block, so duplicate platform names give equal
      // kinds twice; GetAssemblies later throws on such duplicates.
      return allassemblies.PlatformReferences.Select(block => new AssemblyKind(KindBase.PlatformReferences, block.PlatformName));
    }

    /// <summary>
    /// Gets the for platform references.
    /// </summary>
    /// <param name="sPlatformName">Platform (sub-platform) name.</param>
    /// <returns>An instance of assembly kind.</returns>
    [NotNull]
    public static AssemblyKind PlatformReferences([NotNull] string sPlatformName)
    {
      // An empty name throws ArgumentNullException as well as a null one, because
      // StringUtil.IsEmpty covers both.
      if (StringUtil.IsEmpty(sPlatformName))
      {
        throw new ArgumentNullException("sPlatformName");
      }

      return new AssemblyKind(KindBase.PlatformReferences, sPlatformName);
    }

    /// <summary>
    /// Tests for equailty.
    /// </summary>
    /// <param name="left">The left to.</param>
    /// <param name="right">The right to.</param>
    /// <returns>True if an obtained objects are same.</returns>
    public static bool operator ==(AssemblyKind left, AssemblyKind right)
    {
      // The static Equals handles null on either side, so comparing with null never throws.
      return Equals(left, right);
    }

    /// <summary>
    /// Tests for inequailty.
    /// </summary>
    /// <param name="left">The left to.</param>
    /// <param name="right">The right to.</param>
    /// <returns>True if an obtained objects are not same.</returns>
    public static bool operator !=(AssemblyKind left, AssemblyKind right)
    {
      return !Equals(left, right);
    }

    /// <summary>
    /// Finds the assembly file by name.
    /// </summary>
    /// <param name="sAssemblyName">Full name of the container assembly.</param>
    /// <param name="sourceFoldersResolver">The source folder resolver to obtain source folders path and map configuration to them.</param>
    /// <returns>Path to the container assembly file if exists; otherwise <c>null</c>.</returns>
    [NotNull]
    public FileSystemPath FindAssemblyFile([NotNull] string sAssemblyName, [NotNull] Installer.InstallerSourceFoldersResolver sourceFoldersResolver)
    {
      if (sAssemblyName == null)
      {
        throw new ArgumentNullException("sAssemblyName");
      }

      // The folder is resolved before the file is looked up, so GAC kinds and kinds with an
      // invalid additional path throw InvalidOperationException here.
      return this.ResolveFolder(sourceFoldersResolver).FindAssemblyFile(sAssemblyName);
    }

    /// <summary>
    /// Gets the assemblies enclosed in the all assemblies metadada instance described by the assembly kind. 
    /// </summary>
    /// <param name="allassemblies">The assemblies metada.</param>
    /// <returns>
    /// All assemblies enclosed in the all assemblies metadada instance; otherwise <c>null</c>.
    /// </returns>
    [NotNull]
    public IEnumerable<ConfiguredAssemblyXml> GetAssemblies([NotNull] AllAssembliesXml allassemblies)
    {
      if (allassemblies == null)
      {
        throw new ArgumentNullException("allassemblies");
      }

      switch (this.BaseKind)
      {
        case KindBase.ProductBinaries:
          return allassemblies.Assemblies;
        case KindBase.ProductReferences:
          return allassemblies.ProductReferences;
        case KindBase.PlatformReferences:
          // The platform name must match exactly one block: no match and more than one match each
          // throw, with the messages given.
          return allassemblies.PlatformReferences.Where(block => block.PlatformName == this.AdditionalPath).Single(string.Format("There're no platform references for {0}.", this.AdditionalPath), string.Format("Duplicate platform references for {0}.", this.AdditionalPath)).Reference;
        case KindBase.GacReferences:
          return allassemblies.GacReferences;
        default:
          InvalidOperationException e = new InvalidOperationException("Unexpected assembly base kind.");
          throw e;
      }
    }


    /// <summary>
    /// Gets the assemblies enclosed in the all assemblies metadada instance described by the assembly kind and in the specified configuration. 
    /// </summary>
    /// <param name="installer">The installer.</param>
    /// <returns>
    /// All assemblies enclosed in the all assemblies metadada instance; otherwise <c>null</c>.
    /// </returns>
    [NotNull]
    public IEnumerable<ConfiguredAssemblyXml> GetAssembliesInConfiguration([NotNull] Installer installer)
    {
      if (installer == null)
      {
        throw new ArgumentNullException("installer");
      }

      return this.GetAssembliesInConfiguration(installer.ApplicationDescriptor, installer.AssemblyConfigurations);
    }

    /// <summary>
    /// Gets the assemblies enclosed in the all assemblies metadada instance described by the assembly kind and in the specified configuration. 
    /// </summary>
    /// <param name="descriptor">The product descriptor.</param>
    /// <param name="assemblyconfigurations">The assembly configurations.</param>
    /// <returns>
    /// All assemblies enclosed in the all assemblies metadada instance; otherwise <c>null</c>.
    /// </returns>
    [NotNull]
    public IEnumerable<ConfiguredAssemblyXml> GetAssembliesInConfiguration([NotNull] IApplicationDescriptor descriptor, [NotNull] IList<AssemblyConfiguration> assemblyconfigurations)
    {
      if (descriptor == null)
      {
        throw new ArgumentNullException("descriptor");
      }

      if (assemblyconfigurations == null)
      {
        throw new ArgumentNullException("assemblyconfigurations");
      }

      // The configuration values go into a hash set, so duplicate configurations count once.
      return this.GetAssembliesInConfiguration(descriptor, EnumerableExJet.ToHashSet(assemblyconfigurations.Select(cfg => cfg.Value)));
    }

    /// <summary>
    /// Gets the assemblies enclosed in the all assemblies metadada instance described by the assembly kind and in the specified configuration. 
    /// </summary>
    /// <param name="descriptor">The product descriptor.</param>
    /// <param name="configs">The configurations.</param>
    /// <returns>
    /// All assemblies enclosed in the all assemblies metadada instance; otherwise <c>null</c>.
    /// </returns>
    [NotNull]
    public IEnumerable<ConfiguredAssemblyXml> GetAssembliesInConfiguration([NotNull] IApplicationDescriptor descriptor, [NotNull] JetHashSet<string> configs)
    {
      if (descriptor == null)
      {
        throw new ArgumentNullException("descriptor");
      }

      if (configs == null)
      {
        throw new ArgumentNullException("configs");
      }

      // Each assembly is kept only when its configuration expression holds for the given set of
      // configurations.
      return this.GetAssemblies(descriptor.AllAssembliesXml).Where(ass => descriptor.AllAssembliesXml.ExecuteConfigurationExpression(ass.Configurations, configs));
    }

    /// <summary>
    /// Resolves the folder by the product descriptor.
    /// </summary>
    /// <param name="sourceFoldersResolver">The source folder resolver to obtain source folders path and map configuration to them.</param>
    /// <returns>The resolved file system path.</returns>
    [NotNull]
    public FileSystemPath ResolveFolder([NotNull] Installer.InstallerSourceFoldersResolver sourceFoldersResolver)
    {
      if (sourceFoldersResolver == null)
      {
        throw new ArgumentNullException("sourceFoldersResolver");
      }

      // Only PlatformReferences may carry an additional path; every other base kind must have
      // none, or this throws.
      switch (this.BaseKind)
      {
        case KindBase.ProductBinaries:
          if (!string.IsNullOrEmpty(this.AdditionalPath))
          {
            InvalidOperationException e = new InvalidOperationException("The additional path is not allowed.");
            throw e;
          }

          return sourceFoldersResolver.GetProductBinariesDir();
        case KindBase.ProductReferences:
          if (!string.IsNullOrEmpty(this.AdditionalPath))
          {
            InvalidOperationException e = new InvalidOperationException("The additional path is not allowed.");
            throw e;
          }

          return sourceFoldersResolver.GetProductReferencesDir();
        case KindBase.PlatformReferences:
          if (string.IsNullOrEmpty(this.AdditionalPath))
          {
            InvalidOperationException e = new InvalidOperationException("Additional path required.");
            throw e;
          }

          return sourceFoldersResolver.GetSubplatformReferencesDir(this.AdditionalPath);
        case KindBase.GacReferences:
          if (!string.IsNullOrEmpty(this.AdditionalPath))
          {
            InvalidOperationException e = new InvalidOperationException("The additional path is not allowed.");
            throw e;
          }

          // GAC kinds have no source folder, so even a valid GAC kind always throws here.
          throw new InvalidOperationException("There is no path to resolve for the GAC references.");
        default:
          {
            InvalidOperationException e = new InvalidOperationException("Unexpected assembly base kind.");
            throw e;
          }
      }
    }

    /// <summary>
    /// Converts from the string value.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="culture">The culture.</param>
    /// <param name="text">The text.</param>
    /// <returns>
    /// Created instance of the assembly kind.
    /// </returns>
    internal static AssemblyKind ConvertFromString(ITypeDescriptorContext context, CultureInfo culture, string text)
    {
      // The text form is "Kind" or "Kind/Path", for example "PlatformReferences/X" gives base kind
      // PlatformReferences and path "X".
      string[] values = text.Split(new char[] { '/' });

      // Split always returns at least one element, so this throw cannot be reached even for empty
      // text; empty text fails in the enum conversion instead.
      if (values.IsEmpty())
      {
        throw new InvalidOperationException("Empty string value is not supported.");
      }

      // The base kind is parsed before the length check, so an unknown kind name throws before a
      // text with too many parts does.
      KindBase baseKind = (KindBase)TypeDescriptor.GetConverter(typeof(KindBase)).ConvertFrom(context, culture, values[0]);

      if (values.Length > 2)
      {
        InvalidOperationException e = new InvalidOperationException(string.Format("Too many additional paths in string value.", text));
        throw e;
      }

      // With no "/" the path stays null, which is what the static kinds and ResolveFolder expect.
      string additional = values.Length > 1 ? values[1] : null;

      return new AssemblyKind(baseKind, additional);
    }

    /// <summary>
    /// Converts instance to the string value.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="culture">The culture.</param>
    /// <returns>Converted string value.</returns>
    internal string ConvertToString(ITypeDescriptorContext context, CultureInfo culture)
    {
      string baseKind = (string)TypeDescriptor.GetConverter(this.BaseKind).ConvertTo(context, culture, this.BaseKind, typeof(string));

      // Only PlatformReferences writes its path, so ConvertFromString can read back any kind whose
      // path follows the rules above.
      if (this.BaseKind == KindBase.PlatformReferences)
      {
        return baseKind + "/" + this.AdditionalPath;
      }

      return baseKind;
    }

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">The object to compare with the current object.</param>
    /// <returns><value>true</value> if the specified object is equal to the current
    /// object; otherwise, <value>false</value>.</returns>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
      {
        return false;
      }

      if (ReferenceEquals(this, obj))
      {
        return true;
      }

      // The type check is exact, so an instance of a derived type never equals an AssemblyKind.
      if (obj.GetType() != typeof(AssemblyKind))
      {
        return false;
      }

      return this.Equals((AssemblyKind)obj);
    }

    /// <summary>
    /// Gets the hash code of object.
    /// </summary>
    /// <returns>A hash code for the current object.</returns>
    public override int GetHashCode()
    {
      unchecked
      {
        // This mixes the same two fields that Equals compares, so equal kinds always get equal
        // hash codes; a null path adds 0.
        return (this.BaseKind.GetHashCode() * 397) ^ (this.AdditionalPath != null ? this.AdditionalPath.GetHashCode() : 0);
      }
    }

    /// <summary>
    /// Converts the instance to the string value.
    /// </summary>
    /// <returns>A <see cref="string"/> that represents this instance.</returns>
    public override string ToString()
    {
      if (this.BaseKind == AssemblyKind.KindBase.PlatformReferences)
      {
        // Unlike DisplayName, there is no space before "References" here.
        return (this.AdditionalPath ?? "Unknown") + "References";
      }

      return this.BaseKind.ToString();
    }

    /// <summary>
    /// Determines whether another instance is equal to this one.
    /// </summary>
    /// <param name="other">The another instance.</param>
    /// <returns><value>true</value> if the specified object is equal to the current
    /// object; otherwise, <value>false</value>.</returns>
    public bool Equals(AssemblyKind other)
    {
      if (ReferenceEquals(null, other))
      {
        return false;
      }

      if (ReferenceEquals(this, other))
      {
        return true;
      }

      // The paths are compared by ordinal string equality, so "X" and "x" are different kinds.
      return Equals(other.BaseKind, this.BaseKind) && Equals(other.AdditionalPath, this.AdditionalPath);
    }

    /// <summary>
    /// Encloses available assembly kinds.
    /// </summary>
    public enum KindBase
    {
      /// <summary>
      /// Denotes to the main product assemblies.
      /// </summary>
      ProductBinaries,

      /// <summary>
      /// Denotes to the product references.
      /// </summary>
      ProductReferences,

      /// <summary>
      /// Denotes to the platform (or subplatform) references.
      /// </summary>
      PlatformReferences,

      /// <summary>
      /// Describesi assemblies installable into the GAC.
      /// </summary>
      GacReferences
    }

    /// <summary>
    /// Converts from the string vlaue.
    /// </summary>
    public class AssemblyKindConverter : TypeConverterBase<AssemblyKind>
    {
      /// <summary>
      /// Initializes a new instance of the <see cref="AssemblyKindConverter"/> class.
      /// </summary>
      public AssemblyKindConverter()
        : base((ctx, culture, value) => value.ConvertToString(ctx, culture), (ctx, culture, text) => AssemblyKind.ConvertFromString(ctx, culture, text))
      {
      }
    }
  }
}
