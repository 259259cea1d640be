/*
 * Provides a topological sorter that hands a pairwise comparer with a nullable result to
 * SortUtil.TopoSort, and a minimal application descriptor built from a product name, the assembly
 * holding the all-assemblies resource and that resource's name. The descriptor stores those three
 * arguments and answers the other properties with fixed or derived values. The buy, evaluation and
 * product URLs all come from Defines.UriCompany, and the icon is the system application icon.
 * Exception reporting, issue tracking and license support are null, and network license reuse
 * checks are off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.License;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Build.AllAssemblies;
using JetBrains.Util;
using JetBrains.DataFlow;

namespace JetBrains.Application
{
  /// <summary>
  /// Adapts a comparer with a nullable result to ISorter. The comparer is stored as given and
  /// passed on each Sort call to SortUtil.TopoSort, which produces the result.
  /// </summary>
  public class TopoSorter<T> : ISorter<T>
  {
    private readonly Func<T, T, int?> myComparer;

    public TopoSorter(Func<T, T, int?> comparer)
    {
      myComparer = comparer;
    }

    public ICollection<T> Sort(ICollection<T> unsorted)
    {
      return SortUtil.TopoSort<T>(unsorted, myComparer);
    }
  }

  public class ApplicationDescriptorLite : ApplicationDescriptor
  {
    private readonly Assembly myAllAssembliesResourceAssembly;
    private readonly string myAllAssembliesResourceName;
    private readonly string myProductName;
    /// <summary>
    /// All three arguments are required, and a null throws ArgumentNullException before any field
    /// is set.
    /// </summary>
    public ApplicationDescriptorLite([NotNull] string sProductName, [NotNull] Assembly allAssembliesResourceAssembly, [NotNull] string allAssembliesResourceName)
    {
      if (sProductName == null) throw new ArgumentNullException("sProductName");
      if (allAssembliesResourceAssembly == null) throw new ArgumentNullException("allAssembliesResourceAssembly");
      if (allAssembliesResourceName == null) throw new ArgumentNullException("allAssembliesResourceName");

      myProductName = sProductName;
      myAllAssembliesResourceName = allAssembliesResourceName;
      myAllAssembliesResourceAssembly = allAssembliesResourceAssembly;
    }

    public override Assembly AllAssembliesResourceAssembly
    {
      get { return myAllAssembliesResourceAssembly; }
    }
    public override string AllAssembliesResourceName
    {
      get { return myAllAssembliesResourceName; }
    }
    public override string BuyURL
    {
      get { return Defines.UriCompany.ToString(); }
    }
    public override IExceptionReportStrategy DefaultExceptionReportStrategy
    {
      get { return null; }
    }
    public override bool DoCheckLicenseReuseOverNetwork
    {
      get { return false; }
    }
    public override string EvaluationURL
    {
      get { return Defines.UriCompany.ToString(); }
    }
    public override IIssueTracker IssueTracker
    {
      get { return null; }
    }
    public override ILicenseSupport LicenseSupport
    {
      get { return null; }
    }
    public override DateTime ProductBirthDate
    {
      // Computed on every read rather than stored, so the value follows the calendar and becomes
      // January 1 of the new year once the year changes.
      get { return new DateTime(DateTime.Today.Year, 1, 1); }
    }
    public override string ProductFullName
    {
      // Built on each read from ProductName and ProductVersion.ToString(2), which keeps the first
      // two version components, joined by one space.
      get { return ProductName + " " + ProductVersion.ToString(2); }
    }
    public override Icon ProductIcon
    {
      get { return SystemIcons.Application; }
    }
    public override string ProductName
    {
      get { return myProductName; }
    }
    public override Uri ProductURL
    {
      get { return Defines.UriCompany; }
    }
  }
}
