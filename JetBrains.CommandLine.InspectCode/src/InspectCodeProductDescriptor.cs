/*
 * Describes the command-line product to the application framework. Its name and full name come
 * from the shared constants, its version from the running assembly, and it also supplies the
 * resource list, icon and links.
 */
using System;
using System.Drawing;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.License;
using JetBrains.ReSharper;

namespace JetBrains.CommandLine.InspectCode
{
	public class InspectCodeProductDescriptor : ReSharperApplicationDescriptor
	{

    public override Assembly AllAssembliesResourceAssembly
    {
      // Uses GetType rather than a fixed type, so a subclass would point at its own assembly's
      // resources.
      get { return GetType().Assembly; }
    }

    public override string AllAssembliesResourceName
    {
      // Names the embedded resource inside the assembly returned above; the two are read together.
      get { return "JetBrains.CommandLine.InspectCode.resources.AllAssemblies.xml"; }
    }


    public override IIssueTracker IssueTracker
    {
      // This descriptor supplies no issue tracker and, below, no license support.
      get { return null; }
    }

    public override ILicenseSupport LicenseSupport
    {
      get { return null; }
    }

    public override Uri UpdatesFilterUri
    {
      get { return new Uri("http://www.vendor.example/netcmdline/updates.xslt"); }
    }

    public override Icon ProductIcon
    {
      get { return SystemIcons.Application; }
    }

    public override Uri ProductURL
    {
      get { return new Uri("http://www.vendor.example/netcmdline/"); }
    }

    public override Version ProductVersion
    {
      get { return Assembly.GetExecutingAssembly().GetName().Version; }
    }

    public override string ProductName
    {
      get
      {
        return InspectCodeConstants.PRODUCT_NAME;
      }
    }

    public override string ProductFullName
    {
      get
      {
        return InspectCodeConstants.PRODUCT_FULL_NAME;
      }
    }
	}
}
