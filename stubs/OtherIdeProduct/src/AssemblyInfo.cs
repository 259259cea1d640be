// Stand-in for the other IDE product: the product's version, as the add-in reads it from its package's assembly.
using System.Reflection;

[assembly: AssemblyVersion("7.1.0.0")]
