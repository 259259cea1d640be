using System;
using System.Collections;

namespace JetBrains.Container
{
  /// <summary>
  /// A component container as the components see it: lookup, registration and the binder that
  /// feeds it from assemblies.
  /// </summary>
  public interface IContainer : IDisposable
  {
    IComponentContainerAssemblyBinder Binder { get; }
    object GetComponent(Type type);
    ArrayList GetComponents(Type type);
    void RegisterComponent(object component);
    void RegisterComponent(object instance, bool dispose);
    event OnGetComponentDelegate OnGetComponent;
    void AddComponent(Type impl);
  }

  /// <summary>
  /// Lookup side of a container.
  /// </summary>
  public interface IComponentContainer : IDisposable
  {
    object GetComponent(Type type);
    ArrayList GetComponents(Type type);
  }

  /// <summary>
  /// Receives implementation types found by a binder.
  /// </summary>
  public interface IComponentCollector
  {
    void AddComponent(Type impl);
  }

  /// <summary>
  /// Scans assemblies and hands their component types to a collector.
  /// </summary>
  public interface IComponentContainerAssemblyBinder : IDisposable
  {
    void BindAssembly(System.Reflection.Assembly assembly);
    void BindAssemblyRecursive(System.Reflection.Assembly assembly);
  }

  /// <summary>
  /// The entry component of a program started by <see cref="ComponentsExecutable"/>.
  /// </summary>
  public interface IApplication
  {
    int Run(string[] args);
  }

  /// <summary>
  /// Returns the implementation types to use for a component, or null to keep the registered ones.
  /// </summary>
  public delegate IEnumerable OnGetComponentDelegate(Type component, ICollection implTypes);

  /// <summary>
  /// Called before a component is looked up.
  /// </summary>
  public delegate void DGetComponent(Type component);

  /// <summary>
  /// Lookups of the marked type are answered with the components of <see cref="MappedType"/>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
  public class MapTypeAttribute : Attribute
  {
    private readonly Type myMappedType;

    public MapTypeAttribute(Type mappedType)
    {
      myMappedType = mappedType;
    }

    public Type MappedType
    {
      get { return myMappedType; }
    }
  }
}
