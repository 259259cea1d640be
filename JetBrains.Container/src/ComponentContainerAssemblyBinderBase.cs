/*
 * Finds component types in assemblies and passes them to a collector. BindAssembly runs once per
 * assembly full name. If the assembly carries AssemblyWithComponentsAttribute, it adds every type
 * that bears the attribute the subclass chooses. It then loads the files matched by
 * DependentAssemblyWithComponentsAttribute patterns and binds them recursively.
 * BindAssemblyRecursive also follows referenced assemblies. The constructor subscribes to the
 * AppDomain's AssemblyLoad event, so assemblies loaded later are bound as well, until Dispose
 * unsubscribes.
 */
using System;
using System.IO;
using System.Reflection;
using JetBrains.Container.Utils;

namespace JetBrains.Container
{
  public abstract class ComponentContainerAssemblyBinderBase : IComponentContainerAssemblyBinder
  {
    private static readonly log4net.ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    private readonly IComponentCollector myContainer;
    private readonly AssemblyLoadEventHandler myAssemblyLoadEventHandler;
    /// <summary>
    /// Holds the full names of assemblies passed to BindAssembly, whether or not they had
    /// components. This keeps an assembly's types from being added twice when both the load event
    /// and a recursive walk reach it.
    /// </summary>
    private readonly Hashset myLoadedAssemblyNames = new Hashset();
    /// <summary>
    /// Full names of assemblies whose references have already been walked.
    /// </summary>
    private readonly Hashset myWalkedAssemblyNames = new Hashset();

    /// <summary>
    /// A class must declare this attribute directly, not inherit it, to be added as a component.
    /// </summary>
    protected abstract Type AttributeType { get; }

    protected ComponentContainerAssemblyBinderBase(IComponentCollector container)
    {
      myContainer = container;
      myAssemblyLoadEventHandler = OnAssemblyLoad;
      AppDomain.CurrentDomain.AssemblyLoad += myAssemblyLoadEventHandler;
    }

    /// <summary>
    /// CodeBase can throw, for example for dynamic assemblies. The placeholder keeps the debug log
    /// line from failing.
    /// </summary>
    private static string GetAssemblyCodebase(Assembly assembly)
    {
      try
      {
        return assembly.CodeBase;
      }
      catch
      {
        return "not available";
      }
    }

    /// <summary>
    /// Each pattern is searched in the directory that holds the assembly defining the concrete
    /// binder class. The Uri turns the file CodeBase into a local path. If binding one dependent
    /// assembly fails, the failure is logged and the other files are still processed.
    /// </summary>
    private void BindDependentAsselblies(Assembly assembly)
    {
      object[] attributes = assembly.GetCustomAttributes(typeof (DependentAssemblyWithComponentsAttribute), true);
      
      foreach (DependentAssemblyWithComponentsAttribute attr in attributes)
      {
        string baseDir = Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath);
        if (baseDir == null)
          continue;
        
        string[] fileList = Directory.GetFiles(baseDir, attr.NameWoildcard);
        
        foreach (string file in fileList)
        {
          Assembly dependentAssembly = AssemblyLoader.LoadAssembly(file);

          if (dependentAssembly != null)
          {
            try
            {
              BindAssemblyRecursive(dependentAssembly);
            }
            catch (Exception e)
            {
              LOG.Warn("Failed to load assmebly: " + dependentAssembly.FullName, e);
            }
          }
        }
      }
    }

    /// <summary>
    /// A repeated call with the same full name only logs. Dependent assemblies are followed even
    /// when this assembly has no marker attribute.
    /// </summary>
    public void BindAssembly(Assembly assembly)
    {
      String fullName = assembly.GetName().FullName;
      if (myLoadedAssemblyNames.Contains(fullName))
        LOG.DebugFormat("Skip binding processed assembly: {0}", assembly.FullName);
      else
      {
        myLoadedAssemblyNames.Add(fullName);

        if (!CanAssemblyContainComponents(assembly))
          LOG.DebugFormat("Skipped binding assembly {0}: no AssemblyWithComponents attribute found", assembly.FullName);
        else
        {
          foreach (Type type in Types(assembly))
          {
            // A partial type-load failure leaves null slots in the array, and those slots are
            // skipped here.
            if (type == null)
              continue;
            object[] attrs = type.GetCustomAttributes(AttributeType, false);
            
            if (attrs.Length > 0)
              myContainer.AddComponent(type);
          }
        }

        BindDependentAsselblies(assembly);
      }
    }

    /// <summary>
    /// When some types fail to load, each loader error is logged and the types that did load are
    /// returned, with null for the rest.
    /// </summary>
    private static Type[] Types(Assembly assembly)
    {
      try
      {
        return assembly.GetTypes();
      }
      catch (ReflectionTypeLoadException e)
      {
        foreach (Exception err in e.LoaderExceptions)
        {
          LOG.ErrorFormat("Failed to load type from {0}: {1}", assembly.FullName, err);
        }
        return e.Types;
      }
    }

    /// <summary>
    /// References are followed only from assemblies with the marker attribute. The walked-name set
    /// ends cycles between assemblies that reference each other. A reference that fails to load is
    /// logged and skipped.
    /// </summary>
    public void BindAssemblyRecursive(Assembly assembly)
    {
      if (!CanAssemblyContainComponents(assembly))
        return;

      String walkedName = assembly.GetName().FullName;
      if (myWalkedAssemblyNames.Contains(walkedName))
        return;
      myWalkedAssemblyNames.Add(walkedName);

      BindAssembly(assembly);

      foreach (AssemblyName referencedAssemblyName in assembly.GetReferencedAssemblies())
      {
        Assembly referencedAssembly = AssemblyLoader.LoadAssembly(referencedAssemblyName);
        if (referencedAssembly == null)
          LOG.WarnFormat("Can't load referenced assembly {0} (from {1})", referencedAssemblyName.FullName, assembly.FullName);
        else
          BindAssemblyRecursive(referencedAssembly);
      }
    }

    /// <summary>
    /// Any failure while reading attributes counts as having no marker.
    /// </summary>
    private bool CanAssemblyContainComponents(Assembly assembly)
    {
      try
      {
        return assembly.GetCustomAttributes(typeof (AssemblyWithComponentsAttribute), false).Length > 0;
      }
      catch (Exception e)
      {
        LOG.Info(string.Format("Failed to load assembly attributes for {0}. {1}", assembly.GetName().FullName, e.Message), e);
        return false;
      }
    }

    public void Dispose()
    {
      AppDomain.CurrentDomain.AssemblyLoad -= myAssemblyLoadEventHandler;
    }

    /// <summary>
    /// Exceptions are logged at debug level and not rethrown, so a failure while scanning does not
    /// reach the code whose load raised the event.
    /// </summary>
    private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
      Assembly loadedAssembly = args.LoadedAssembly;
      try
      {
        LOG.DebugFormat("OnLoadAssembly: {0} from {1}", loadedAssembly.FullName, GetAssemblyCodebase(loadedAssembly));

        if (CanAssemblyContainComponents(loadedAssembly))
          BindAssembly(loadedAssembly);
      }
      catch (Exception e)
      {
        LOG.Debug("Failed to scan assembly: " + loadedAssembly.FullName + ". " + e.Message, e);
      }
    }
  }
}
