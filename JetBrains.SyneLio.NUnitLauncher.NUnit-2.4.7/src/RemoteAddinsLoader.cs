/*
 * Registers NUnit addins inside the AppDomain it is created in and reports problems as strings
 * instead of throwing. All addin directories are registered with one AssemblyResolver before any
 * assembly loads. Each loaded assembly's exported types carrying NUnitAddinAttribute are
 * registered. An assembly with none is reported with the running NUnit version. An empty returned
 * array means every addin loaded.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using JetBrains.SyneLio.Utils;
using NUnit.Core.Extensibility;

namespace JetBrains.SyneLio.NUnitLauncher
{
	[Serializable]
	public class RemoteAddinsLoader : EternalMarshalByRef
	{
		public string[] LoadAddins(string[] addins)
		{
			ArrayList errors = new ArrayList();
			IAddinRegistry registry = GetAddinRegistry();
			if (registry == null)
			{
				// Without a registry, nothing is loaded and this single error is returned.
				return new[] {"Can't create NUnit AddinRegistry"};
			}
			AssemblyResolver resolver = new AssemblyResolver();
			foreach (string addin in addins)
			{
				resolver.AddPaths(Path.GetDirectoryName(addin));
			}
			foreach (string addin in addins)
			{
				Assembly addinAssembly;
				try
				{
					addinAssembly = Assembly.LoadFrom(addin);
				}
				catch(Exception ex)
				{
					errors.Add(string.Format("Can't load extension {0}: {1}", addin, ex));
					continue;
				}
				try
				{
					int found = 0;
					foreach (Type type in addinAssembly.GetExportedTypes())
					{
						// Only types with exactly one NUnitAddinAttribute, not counting inherited
						// ones, are registered.
						if (type.GetCustomAttributes(typeof(NUnitAddinAttribute), false).Length == 1)
						{
							Addin addinWrapper = new Addin(type);
							registry.Register(addinWrapper);
							found++;
						}
					}
					if (found == 0)
					{
						errors.Add(string.Format("No addins (types decorated with NUnitAddinAttribute) found in {0}. Possible causes: wrong assembly path or assembly linked with different NUnit version (current NUnit version {1}).", addin, typeof(NUnitAddinAttribute).Assembly.GetName().Version));
						// Load failures and registration exceptions are recorded per addin, and
						// the loop continues with the next one.
						continue;
					}
				}
				catch (Exception ex)
				{
					errors.Add(string.Format("Exception thrown while loading extension {0}: {1}", addin, ex));
				}
			}
			return (string[]) errors.ToArray(typeof (string));
		}

		/// <summary>
		/// When the host has no registry, an AddinRegistry service is added and stored in domain
		/// data under "AddinRegistry". The host's registry is then read again, and the caller
		/// treats null as an error.
		/// </summary>
		private static IAddinRegistry GetAddinRegistry()
		{
			if (NUnit.Core.CoreExtensions.Host.AddinRegistry == null)
			{
				NUnit.Util.ServiceManager.Services.AddService(new NUnit.Util.AddinRegistry());
				AppDomain.CurrentDomain.SetData("AddinRegistry", NUnit.Util.Services.AddinRegistry);
			}
			return NUnit.Core.CoreExtensions.Host.AddinRegistry;
		}
	}
}
