/*
 * Describes the command-line duplicates finder to the application framework by overriding the base
 * descriptor. It supplies the name and full name, the assembly and resource name that list its
 * assemblies, the update and product addresses, a stock application icon, and a version read from
 * the assembly. DupFinderHost registers it, and DupFinderMain prints its version.
 */
using System;
using System.Drawing;
using System.Reflection;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.License;
using JetBrains.ReSharper;

namespace JetBrains.CommandLine.DupFinder
{
  public class DupFinderProductDescriptor : ReSharperApplicationDescriptor
  {
    public override Assembly AllAssembliesResourceAssembly
    {
      get { return GetType().Assembly; }
    }

    public override string AllAssembliesResourceName
    {
      get { return "JetBrains.CommandLine.DupFinder.resources.AllAssemblies.xml"; }
    }

    public override IIssueTracker IssueTracker
    {
      get { return null; }
    }

    public override ILicenseSupport LicenseSupport
    {
      get { return null; }
    }

    public override Icon ProductIcon
    {
      get { return SystemIcons.Application; }
    }

    public override Uri UpdatesFilterUri
    {
      get { return new Uri("http://www.vendor.example/netcmdline/updates.xslt"); }
    }

    public override Uri ProductURL
    {
      get { return new Uri("http://www.vendor.example/netcmdline/"); }
    }

    public override Version ProductVersion
    {
      // The version comes from the metadata of the assembly holding this code. DupFinderMain
      // prints it with four components, for example 1.2.0.0.
      get { return Assembly.GetExecutingAssembly().GetName().Version; }
    }

    public override string ProductName
    {
      get { return "dupFinder"; }
    }

    public override string ProductFullName
    {
      get { return "Example Duplicates Finder for .NET"; }
    }
  }
}
