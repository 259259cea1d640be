using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

// General Information about an assembly is controlled through the following
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("JetBrains SyneLio VS.NET Assemblies")]
[assembly: AssemblyCopyright("Copyright © 2007-2010 JetBrains, Inc.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible
// to COM components.  If you need to access a type in this assembly from
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The assembly version has following format :
//
// Major.Minor.Build.Revision
[assembly: AssemblyVersion("7.1.646.137")]
[assembly: AssemblyFileVersion("3.0.0.0")]

[assembly: InternalsVisibleTo("JetBrains.SyneLio.VsC2005Integration, PublicKey=" + AssemblyInfo.PublicKey)]
[assembly: InternalsVisibleTo("JetBrains.SyneLio.VSPackages, PublicKey=" + AssemblyInfo.PublicKey)]
[assembly: InternalsVisibleTo("JetBrains.SyneLio.VsMastIntegration, PublicKey=" + AssemblyInfo.PublicKey)]

internal class AssemblyInfo
{
  public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010087f63ba6a789c30e210e7ec987234ad9fe33baf7367993bab1b312d6f72ca296b91ed5c658964ffb9e7570eb184a527c68c6bdba41cfe67d8cfd3f888234206bf39205a3652d3af3445bb6f715fdac532e289fea41229bac37762b67eb16f58fee717d2465fca9ee17f08ed16772a1fc52c1c17022e1f0d9bdd004524a663aca";
}

namespace JetBrains.SyneLio.Common
{
  public interface IServerUserChangesToolWindow
  {
    void Show([CanBeNull] string changeIdToSelect);
  }
}
