/*
 * Subscribes to the current AppDomain's AssemblyResolve event and answers each request by
 * full-name lookup in a resource assembly collection, returning null when it holds no match.
 */
using System;
using System.Reflection;

namespace JetBrains.BuildServer.Resources
{
    class ResourceAssemblyResolver
    {
        private readonly ResourceAssemblyCollection myAssemblies;

        public ResourceAssemblyResolver(ResourceAssemblyCollection assemblies)
        {
            this.myAssemblies = assemblies;
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Resolver);
        }

        private Assembly Resolver(object sender, ResolveEventArgs args)
        {
            return myAssemblies.GetAssembly(args.Name);
        }
    }
}
