using System.Reflection;
using System.Resources;
using Defaults = JetBrains.SyneLio.Defaults;

[assembly: AssemblyTitle("JetBrains.SyneLio.JetIntegration.dll")]
[assembly: AssemblyDescription("Contoso ReSharper optional integration for SyneLio")]
[assembly: AssemblyProduct(Defaults.AssemblyProduct)]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion(Defaults.BuildNumber)]
[assembly: AssemblyFileVersion(Defaults.BuildNumber)]
[assembly: AssemblyInformationalVersion(Defaults.Version)]

[assembly: NeutralResourcesLanguage(Defaults.DefaultLanguage)]
[assembly: AssemblyCopyrightDefaults]

[assembly: AssemblyKeyFile(@"..\..\Key\SyneLio.snk")]
[assembly: AssemblyDelaySign(false)]

[assembly: AssemblyKeyName("")]


// Designates that the current assembly is a test assembly (ReSharper requirement)
[assembly: JetBrains.Application.TestAssembly]

// Designates that the current assembly is shell assembly.
[assembly: JetBrains.Application.ShellAssembly]

// Designates that the current assembly and the friend assemblies are internal.
[assembly: JetBrains.Application.InternalsAreInternal]

// Overrides default access modifier modifier for all types : make them all public even if they are not marked as public.
[assembly: JetBrains.Application.DefaultPublic]

// Include shell feeatures.
[assembly: JetBrains.Application.ShellEnvironment(Features = "P:Terminology;P:Shell;Platform.VisualStudio.SinceVS2010")]

internal class AssemblyInfo
{
  public const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010087f63ba6a789c30e210e7ec987234ad9fe33baf7367993bab1b312d6f72ca296b91ed5c658964ffb9e7570eb184a527c68c6bdba41cfe67d8cfd3f888234206bf39205a3652d3af3445bb6f715fdac532e289fea41229bac37762b67eb16f58fee717d2465fca9ee17f08ed16772a1fc52c1c17022e1f0d9bdd004524a663aca";
}
