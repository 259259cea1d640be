using JetBrains.Container;

// The launcher's container takes components only from assemblies marked so.
[assembly: AssemblyWithComponents]
