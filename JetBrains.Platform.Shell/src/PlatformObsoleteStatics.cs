/*
 * Keeps a process-wide static reference to its one instance for the component's lifetime, and
 * follows the running products to track the current product's component container, so static
 * callers can reach components through Instance. The static field is set and cleared through
 * lifetime brackets, and constructing a second instance while one is registered throws. Every
 * component lookup goes through an accessor that throws when no product container is attached.
 * Components lazily wraps that container in a ShellComponents, which is discarded together with
 * the container when the product's lifetime ends.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application
{
  /// <summary>
  /// Shell generalized entry point, it holds references to product's unique shell components
  /// </summary>
  [EnvironmentComponent(Sharing.Product)]
  [Obsolete]
  public class PlatformObsoleteStatics : IBeforeProductStartup
  {
    /// <summary>
    /// Set and cleared only by the constructor's lifetime bracket.
    /// </summary>
    private static PlatformObsoleteStatics ourInstance;
    private ShellComponents myShellComponents;

    /// <summary>
    /// Assigned when a product container appears and nulled when that product's lifetime ends; the
    /// lookups below depend on it being non-null.
    /// </summary>
    public IComponentContainer myProductComponentContainer;

    public PlatformObsoleteStatics([NotNull] Lifetime lifetime, [NotNull] RunningProducts runsProducts)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (runsProducts == null) throw new ArgumentNullException("runsProducts");

      // Only one instance may be registered at a time. Creating another before the first lifetime
      // ends throws here, before any state is touched.
      if (ourInstance != null)
        throw new InvalidOperationException("Attempted to initialize a new Shell without shutting down the current one.");

      lifetime.AddBracket(() => ourInstance = this, () => ourInstance = null);

      Logger.Init();


      // For each non-composed product container, the container is attached for that item's
      // lifetime. If several are added, the last one added is kept, and the end of any item's
      // lifetime clears the field along with the cached ShellComponents.
      runsProducts.ProductContainersNonComposed.ForEachItem(lifetime, (lp, p) =>
                                                                        {
                                                                          lp.AddBracket(() => myProductComponentContainer = p.Value, () =>
                                                                                                                    {
                                                                                                                      myProductComponentContainer = null;
                                                                                                                      myShellComponents = null;
                                                                                                                    });
                                                                        });
    }

    [Obsolete]
    public static bool HasInstance
    {
      get
      {
        var instance = ourInstance;
        // Uses the same condition as the Instance getter, so checking HasInstance first avoids
        // that getter's exception.
        return instance != null && instance.myProductComponentContainer != null;
      }
    }

    /// <summary>
    /// Returns the shell instance.
    /// </summary>
    /// <exception cref="System.InvalidOperationException"/>
    [NotNull, Obsolete]
    public static PlatformObsoleteStatics Instance
    {
      get
      {
        var instance = ourInstance;
        if (instance == null || instance.myProductComponentContainer == null)
          throw new InvalidOperationException(string.Format("There is no Application Shell running."));
        return ourInstance;
      }
    }

    [NotNull]
    private IComponentContainer ProductComponentContainer
    {
      get
      {
        IComponentContainer container = myProductComponentContainer;
        if (container == null)
          throw new InvalidOperationException(string.Format("The Shell is in an invalid state."));
        return container;
      }
    }

    /// <summary>
    /// Gets the shell components. Initializes them on first access.
    /// </summary>
    [NotNull, Obsolete]
    public ShellComponents Components
    {
      get
      {
        // Created on first access and reset when the container detaches, so a later access wraps
        // the newly attached container.
        return myShellComponents = myShellComponents ?? new ShellComponents(ProductComponentContainer);
      }
    }

    [Obsolete]
    public TInterface GetComponent<TInterface>() where TInterface : class
    {
      // This and the lookups below delegate to the attached container and throw
      // InvalidOperationException when none is attached.
      return ProductComponentContainer.GetComponent<TInterface>();
    }

    [Obsolete]
    public IEnumerable<TInterface> GetComponents<TInterface>() where TInterface : class
    {
      return ProductComponentContainer.GetComponents<TInterface>();
    }

    [Obsolete]
    public bool HasComponent<TInterface>() where TInterface : class
    {
      return ProductComponentContainer.HasComponent<TInterface>();
    }

    [CanBeNull, Obsolete]
    public TInterface TryGetComponent<TInterface>() where TInterface : class
    {
      return ProductComponentContainer.TryGetComponent<TInterface>();
    }

    public static void SaveSettings()
    {
      Logger.LogException(new NotImplementedException("Let's pretend I have just saved the settings."));
    }
  }
}
