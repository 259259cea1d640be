using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("JetBrains SyneLio Visual Studio integration")]
[assembly: AssemblyProduct("JetBrains SyneLio VS.NET Assemblies")]
[assembly: AssemblyCopyright("Copyright © 2007-2010 JetBrains, Inc.")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("7.1.646.137")]
