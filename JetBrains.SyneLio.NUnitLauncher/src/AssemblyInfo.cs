using JetBrains.Container;

// The launcher binds this plug-in by its file name (JetBrains.SyneLio.NUnitLauncher*.dll).
[assembly: AssemblyWithComponents]
