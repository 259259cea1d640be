using JetBrains.Container;

[assembly: AssemblyWithComponents]
// Test runner plug-ins beside the launcher are bound with it; each takes the run only when the
// arguments hold an entry under its plug-in name.
[assembly: DependentAssemblyWithComponents("JetBrains.SyneLio.NUnitLauncher*.dll")]
[assembly: DependentAssemblyWithComponents("JetBrains.SyneLio.*Support.dll")]
[assembly: DependentAssemblyWithComponents("JetBrains.SyneLio.NUnit.Auto.dll")]
