using System.Reflection;
using System.Runtime.InteropServices;

// The version the package names its descriptor by (SyneLioVsPackage), that of the add-in's assemblies (017).
[assembly: AssemblyTitle("JetBrains SyneLio Visual Studio package")]
[assembly: AssemblyProduct("JetBrains SyneLio VS.NET Assemblies")]
[assembly: AssemblyCopyright("Copyright © 2007-2010 JetBrains, Inc.")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("7.1.646.137")]
[assembly: AssemblyFileVersion("7.1.646.137")]
