/*
 * Collects the referenced assembly names of every test assembly listed in the NUnit arguments.
 * Each assembly gets its own AppDomainWrapper, built from the test's app config file when there is
 * one. A CrossAppDomain callback then reads the references inside that domain. All results are
 * added to one collection and returned as a single AssemblyName array.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.Container;
using JetBrains.Container.Utils;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnit.Auto
{
  public class GatherReferencesDomain
  {
    private static readonly log4net.ILog LOG =
      LogManagerHelper.GetCurrentClassLogger();

    public static AssemblyName[] References(NUnitArguments args)
    {
      string [] extraPaths = {AssemblyHelper.GetAssemblyDirectory(typeof(CrossAppDomain))};
      var references = new Hashset();
      foreach (var test in args.Tests)
      {
        var appConfig = test.AppConfigFile == null
          ? null
          : new FileInfo(test.AppConfigFile);
        foreach (var assemblyFile in test.TestAssemblies)
        {
          try
          {
            var file = new FileInfo(assemblyFile);
            using (var domain = new AppDomainWrapper(file, appConfig, extraPaths))
            {
              references.AddRange(GetReferences(domain.AppDomain, file));
            }
          }
          catch (Exception e)
          {
            LOG.Warn(e.Message, e);
          }
        }
      }
      return (AssemblyName[]) references.ToArray(typeof(AssemblyName));
    }

    private static AssemblyName[] GetReferences(AppDomain domain, FileInfo file)
    {
      var crossAppDomain = new CrossAppDomain(file.FullName);
      // DoCallBack runs DoInDomain in the other domain, and Names is read only after it returns.
      domain.DoCallBack(crossAppDomain.DoInDomain);
      return crossAppDomain.Names;
    }
  }
}
