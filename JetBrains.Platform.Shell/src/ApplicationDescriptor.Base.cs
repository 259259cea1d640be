/*
 * Derived descriptors supply the product's facts, and this base reads the rest from
 * AllAssembliesResourceAssembly. The all-assemblies list comes from that assembly's manifest
 * resource named AllAssembliesResourceName, loaded on first read and cached. The version and build
 * time also come from that assembly. CreateInstance scans the given assemblies for the single
 * descriptor type named by ApplicationDescriptorAttribute and instantiates it. The optional
 * images, sample report and updates filter answer null unless a derived descriptor overrides them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.License;
using JetBrains.Build.AllAssemblies;
using JetBrains.DataFlow;

namespace JetBrains.Application
{
  /// <summary>
  /// Base of product descriptors: the all-assemblies list is read once from the named resource of
  /// AllAssembliesResourceAssembly; the version and build date are those of that assembly.
  /// </summary>
  public abstract class ApplicationDescriptor : IApplicationDescriptor
  {
    /// <summary>
    /// Null until the first successful load in the AllAssembliesXml getter, which then returns this
    /// cached value.
    /// </summary>
    private AllAssembliesXml myAllAssembliesXml;
    private readonly IPropertyBag myBag = new PropertyBag(EternalLifetime.Instance);

    public abstract Assembly AllAssembliesResourceAssembly { get; }
    public abstract string AllAssembliesResourceName { get; }
    public abstract string BuyURL { get; }
    public abstract IExceptionReportStrategy DefaultExceptionReportStrategy { get; }
    public abstract bool DoCheckLicenseReuseOverNetwork { get; }
    public abstract string EvaluationURL { get; }
    public abstract IIssueTracker IssueTracker { get; }
    public abstract ILicenseSupport LicenseSupport { get; }
    public abstract DateTime ProductBirthDate { get; }
    public abstract string ProductFullName { get; }
    public abstract Icon ProductIcon { get; }
    public abstract string ProductName { get; }
    public abstract Uri ProductURL { get; }

    /// <summary>
    /// Creates the product descriptor that one of the assemblies names with its
    /// ApplicationDescriptorAttribute; there must be exactly one such assembly.
    /// </summary>
    [NotNull]
    public static IApplicationDescriptor CreateInstance([NotNull] IEnumerable<Assembly> assemblies)
    {
      if (assemblies == null) throw new ArgumentNullException("assemblies");
      // Distinct counts a type once even if several assemblies name it: two assemblies both naming
      // type X give one entry, so X is created.
      var types = assemblies
        .Where(assembly => !assembly.IsDynamic)
        .SelectMany(assembly => assembly.GetCustomAttributes(typeof(ApplicationDescriptorAttribute), false).Cast<ApplicationDescriptorAttribute>())
        .Select(attribute => attribute.ApplicationDescriptorType)
        .Distinct()
        .ToList();
      if (types.Count != 1)
        throw new InvalidOperationException(string.Format("Exactly one assembly must name the product descriptor with ApplicationDescriptorAttribute; {0} do.", types.Count));
      // Activator.CreateInstance needs a public parameterless constructor on the named type, or it
      // throws.
      return (IApplicationDescriptor) Activator.CreateInstance(types[0]);
    }

    public AllAssembliesXml AllAssembliesXml
    {
      get
      {
        if (myAllAssembliesXml != null)
          return myAllAssembliesXml;
        // If Load throws, the field stays null, so the next read tries the resource again.
        using (Stream stream = AllAssembliesResourceAssembly.GetManifestResourceStream(AllAssembliesResourceName))
        {
          if (stream == null)
            throw new InvalidOperationException(string.Format("The assembly {0} has no resource {1}.", AllAssembliesResourceAssembly.GetName().Name, AllAssembliesResourceName));
          return myAllAssembliesXml = AllAssembliesXml.Load(stream);
        }
      }
    }

    public IPropertyBag Bag
    {
      get { return myBag; }
    }

    public virtual DateTime BuiltOn
    {
      // The file's last write time, in local time, stands for the build date.
      get { return File.GetLastWriteTime(AllAssembliesResourceAssembly.Location); }
    }

    public virtual Version ProductVersion
    {
      // The assembly's name version (its AssemblyVersion), not its file version.
      get { return AllAssembliesResourceAssembly.GetName().Version; }
    }

    /// <summary>
    /// Null means no image; a product overrides this to show one.
    /// </summary>
    public virtual Image ProductAboutBoxImage
    {
      get { return null; }
    }

    public virtual Image ProductDialogHeaderImage
    {
      get { return null; }
    }

    public virtual Image ProductSplashScreenImage
    {
      get { return null; }
    }

    public virtual string SampleErrorReport
    {
      get { return null; }
    }

    public virtual Uri UpdatesFilterUri
    {
      get { return null; }
    }
  }
}
