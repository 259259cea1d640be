/*
 * Loads an assembly file inside whichever AppDomain runs DoInDomain and keeps the names of the
 * assemblies it references. The caller reads them through Names after the callback returns. Names
 * is empty until then, and also when the load fails.
 */
using System;
using System.Reflection;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.SyneLio.NUnit.Auto
{
  [Serializable]
  public class CrossAppDomain : EternalMarshalByRef
  {
    private readonly ILog LOG;
    private AssemblyName[] myNames;
    private readonly string myAssemblyFile;
    private readonly AssemblyName[] EMPTY = new AssemblyName[]{};

    public CrossAppDomain(string assemblyFile)
    {
      LOG = LogManager.GetLogger(GetType());
      myAssemblyFile = assemblyFile;
    }

    public void DoInDomain()
    {
      // Reset first so that a failed load leaves an empty array, not the result of an earlier
      // call.
      myNames = new AssemblyName[]{};
      try
      {
        var assembly = Assembly.LoadFile(myAssemblyFile);
        if (assembly != null) myNames = assembly.GetReferencedAssemblies();
      }
      catch (Exception e)
      {
        //can fail
        LOG.Warn(e.Message, e);
      }
    }

    public AssemblyName[] Names
    {
      get { return myNames == null ? EMPTY : myNames; }
    }
  }
}
