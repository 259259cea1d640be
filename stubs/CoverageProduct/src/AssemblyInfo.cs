// Stand-in for the coverage product's package assembly: its version is the product's, as the add-in reads it.
using System.Reflection;

[assembly: AssemblyVersion("2.2.0.0")]
