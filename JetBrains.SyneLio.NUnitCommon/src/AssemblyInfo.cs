using JetBrains.Container;

[assembly: AssemblyWithComponents]
