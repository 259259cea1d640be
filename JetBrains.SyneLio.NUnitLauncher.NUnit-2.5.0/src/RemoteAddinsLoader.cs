/*
 * Runs inside the test domain and registers NUnit addins from a list of assembly paths, returning
 * error texts instead of throwing. It makes sure an addin registry exists, adds each addin's
 * directory to an assembly resolver, then loads each assembly. Every exported type with exactly
 * one NUnitAddinAttribute is registered. A failure on one assembly is recorded and the next one is
 * tried. An empty result means every assembly loaded and gave at least one addin.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;
using NUnit.Core;
using NUnit.Core.Extensibility;
using NUnit.Util;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class RemoteAddinsLoader : EternalMarshalByRef
  {
    public string[] LoadAddins(string[] addins)
    {
      ArrayList arrayList = new ArrayList();
      IAddinRegistry addinRegistry = GetAddinRegistry();
      if (addinRegistry == null)
        return new string[1]
               {
                 "Can't create NUnit AddinRegistry"
               };
      JetBrains.SyneLio.Utils.AssemblyResolver assemblyResolver = new JetBrains.SyneLio.Utils.AssemblyResolver();
      // Every directory is added before any assembly is loaded.
      foreach (string addin in addins)
        assemblyResolver.AddPaths(Path.GetDirectoryName(addin));
      foreach (string str1 in addins)
      {
        Assembly assemblyFrom;
        try
        {
          assemblyFrom = Assembly.LoadFrom(str1);
        }
        catch (Exception ex)
        {
          arrayList.Add((object) string.Format("Can't load extension {0}: {1}", (object) str1,
                                               (object) ex.ToString()));
          continue;
        }
        try
        {
          int num = 0;
          foreach (Type exportedType in assemblyFrom.GetExportedTypes())
          {
            if (exportedType.GetCustomAttributes(typeof (NUnitAddinAttribute), false).Length == 1)
            {
              Addin addin = new Addin(exportedType);
              addinRegistry.Register(addin);
              ++num;
            }
          }
          // An assembly with no addin types counts as an error. The message includes the NUnit
          // version the attribute comes from.
          if (num == 0)
          {
            arrayList.Add((object) string.Format("No addins (types decorated with NUnitAddinAttribute) found in {0}.Possible causes: wrong assembly path or assembly linked with different NUnit version (current NUnit version {1}).",
                                                 (object) str1,
                                                 (object) typeof (NUnitAddinAttribute)
                                                   .Assembly.GetName().Version));
            continue;
          }
        }
        catch (Exception ex)
        {
          arrayList.Add((object) string.Format("Exception thrown while loading extension {0}: {1}",
                                               (object) str1, (object) ex.ToString()));
        }
      }
      return (string[]) arrayList.ToArray(typeof (string));
    }

    /// <summary>
    /// When the host has no registry, a new one is added to the service manager and stored in
    /// domain data under "AddinRegistry". The host's registry is then read again; if it is still
    /// null, the caller reports an error.
    /// </summary>
    private static IAddinRegistry GetAddinRegistry()
    {
      if (CoreExtensions.Host.AddinRegistry == null)
      {
        ServiceManager.Services.AddService((IService) new AddinRegistry());
        AppDomain.CurrentDomain.SetData("AddinRegistry", (object) Services.AddinRegistry);
      }
      return CoreExtensions.Host.AddinRegistry;
    }
  }
}
