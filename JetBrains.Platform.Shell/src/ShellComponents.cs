/*
 * A thin wrapper that holds a non-null component container, plus extension methods that resolve
 * specific shell services or any interface from it. Each extension rejects a null receiver with
 * ArgumentNullException, then calls the container's GetComponent or HasComponent. Lookup failures
 * therefore behave however the container defines them.
 */
using JetBrains.Annotations;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.Application
{
  public class ShellComponents
  {
    [NotNull] private readonly IComponentContainer myComponentContainer;

    public ShellComponents([NotNull] IComponentContainer componentContainer)
    {
      // Rejecting null here guarantees that ComponentContainer never returns null.
      if (componentContainer == null) throw new System.ArgumentNullException("componentContainer");

      myComponentContainer = componentContainer;
    }

    [NotNull]
    public IComponentContainer ComponentContainer
    {
      get { return myComponentContainer; }
    }
  }

  public static class ShellComponentsEx
  {
    [NotNull]
    public static ChangeManager Changes([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new System.ArgumentNullException("compo");

      return compo.ComponentContainer.GetComponent<ChangeManager>();
    }

    /// <summary>
    /// Resolves ICommandProcessor, the same call that Commands makes, so both return the same
    /// service.
    /// </summary>
    [NotNull]
    public static ICommandProcessor DocumentCommandProcessor([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new System.ArgumentNullException("compo");

      return compo.ComponentContainer.GetComponent<ICommandProcessor>();
    }


    [NotNull]
    public static IFileSystemTracker FileSystemTracker([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new System.ArgumentNullException("compo");
      
      return compo.ComponentContainer.GetComponent<IFileSystemTracker>();
    }

    /// <summary>
    /// General form behind the named accessors; any class-typed interface the container knows can
    /// be resolved.
    /// </summary>
    [NotNull]
    public static TInterface Get<TInterface>([NotNull] this ShellComponents compo) where TInterface : class
    {
      if (compo == null) throw new System.ArgumentNullException("compo");

      return compo.ComponentContainer.GetComponent<TInterface>();
    }


    /// <summary>
    /// Lets callers test for a component before calling Get.
    /// </summary>
    public static bool Has<TInterface>([NotNull] this ShellComponents compo) where TInterface : class
    {
      if (compo == null) throw new System.ArgumentNullException("compo");

      return compo.ComponentContainer.HasComponent<TInterface>();
    }


    /// <summary>
    /// Same lookup as DocumentCommandProcessor, under a shorter name.
    /// </summary>
    [NotNull]
    public static ICommandProcessor Commands([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new System.ArgumentNullException("compo");

      return compo.ComponentContainer.GetComponent<ICommandProcessor>();
    }
  }
}
