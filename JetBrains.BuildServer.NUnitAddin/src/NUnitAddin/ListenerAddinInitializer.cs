/*
 * Bootstraps the NUnit addin by loading every .dll resource of this assembly, hooking assembly
 * resolution to that set, then creating the ListenerAddin type from the assembly whose name ends
 * in "-code" and delegating Install to it. Failures after the null check are logged to stderr and
 * reported as false.
 */
using System;
using JetBrains.BuildServer.Resources;
using NUnit.Core.Extensibility;

namespace JetBrains.BuildServer.NUnitAddin
{
    [NUnitAddin(Name = "Synelio Listener")]
    public class ListenerAddinInitializer : IAddin
    {
        public bool Install(IExtensionHost host)
        {
            // This check runs before the try block, so a null host throws instead of returning
            // false.
            if (host == null) throw new ArgumentNullException("host");
            
            Console.Error.WriteLine("SyneLio addin initializing...");

            try
            {
                var guts = InitializeAddin();
                if (guts == null) return false;

                Console.Error.WriteLine("SyneLio addin loaded");

                var result = guts.Install(host);
                if (result)
                    Console.Error.WriteLine("SyneLio addin installed");

                return result;

            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Exception while installing SyneLio addin: " + e);
                return false;
            }
        }

        private IAddin InitializeAddin()
        {
            var resources = GetType().Assembly;
            var assemblies = new ResourceAssemblyCollection(resources);
            // The resolver is not kept in a variable but stays reachable through the AppDomain
            // event it subscribes to. It is registered before the type lookup so that references
            // between embedded assemblies resolve from the loaded set.
            new ResourceAssemblyResolver(assemblies);
            var code = FindCodeAssembly(assemblies);

            if (code == null)
            {
                Console.Error.WriteLine("SyneLio addin: can't find addin code assembly in resources");
                return null;
            }

            var type = code.GetType("JetBrains.BuildServer.NUnitAddin.ListenerAddin");
            if (type == null)
            {
                Console.Error.WriteLine("SyneLio addin: can't find addin type in code assembly");
                return null;
            }

            // The loaded assemblies are passed as the single constructor argument. If the type has
            // no matching constructor, the exception is caught and Install returns false.
            return (IAddin) Activator.CreateInstance(type, new object[] {assemblies.Assemblies});
        }

        private static System.Reflection.Assembly FindCodeAssembly(ResourceAssemblyCollection collection)
        {
            // Enumeration follows Hashtable order, so if several names end in "-code" the chosen
            // one is unspecified.
            foreach (var assembly in collection.Assemblies)
                if (assembly.GetName().Name.EndsWith("-code"))
                    return assembly;

            return null;
        }
    }
}
