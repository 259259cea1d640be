using JetBrains.Container;

// The container's binder takes components only from assemblies marked so.
[assembly: AssemblyWithComponents]
