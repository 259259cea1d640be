/*
 * Builds a single object of a requested type by composing it in a throwaway container. The
 * supplied arguments are registered as object descriptors, and the container is optionally chained
 * to a parent. A TypeComponentDescriptor for the target type is then registered and composed, so
 * its constructor can draw on the arguments and on what the parent chain provides. Both public
 * entry points check their inputs and delegate to CreateInstanceCore, and the container is created
 * under the caller's lifetime.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  // Hack class to factory-ify a class.
  public class FactoryComponentContainer : ComponentContainer
  {
    /// <summary>
    /// Private, so containers of this kind are only created inside CreateInstanceCore.
    /// </summary>
    private FactoryComponentContainer([NotNull] Lifetime lifetime, [NotNull] string id) : base(lifetime, id)
    {
    }

    /// <summary>
    /// Creates an instance of type <typeparamref name="TInstance"/> using a temporary instance of
    /// <see cref="IComponentContainer"/> containing the given arguments
    /// </summary>
    /// <typeparam name="TInstance">Component type</typeparam>
    /// <param name="lifetime"></param>
    /// <param name="parent">Parent container</param>
    /// <param name="args">Arguments for the constructor of type <typeparamref name="TInstance"/></param>
    /// <returns>New instance</returns>
    [NotNull]
    public static TInstance CreateInstance<TInstance>([NotNull] Lifetime lifetime,
      [NotNull] IComponentContainer parent, [NotNull] params object[] args)
    {
      // Delegates to the non-generic overload, which performs the null checks.
      return (TInstance) CreateInstance(lifetime, typeof (TInstance), parent, args);
    }

    [NotNull]
    public static object CreateInstance([NotNull] Lifetime lifetime, [NotNull] Type objecttype,
      [NotNull] IComponentContainer parent, [NotNull] params object[] args)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (objecttype == null) throw new ArgumentNullException("objecttype");
      if (parent == null) throw new ArgumentNullException("parent");
      if (args == null) throw new ArgumentNullException("args");

      return CreateInstanceCore(lifetime, objecttype, parent, args);
    }

    [NotNull]
    public static object CreateInstanceWithoutContainer([NotNull] Lifetime lifetime, [NotNull] Type objecttype, [NotNull] params object[] args)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (objecttype == null) throw new ArgumentNullException("objecttype");
      if (args == null) throw new ArgumentNullException("args");

      // Passes a null parent, so the factory container is not chained and the target's
      // dependencies can only come from args.
      return CreateInstanceCore(lifetime, objecttype, null, args);
    }

    [NotNull]
    private static object CreateInstanceCore([NotNull] Lifetime lifetime, [NotNull] Type objecttype, [CanBeNull] IComponentContainer parent, [NotNull] params object[] args)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (objecttype == null) throw new ArgumentNullException("objecttype");
      if (args == null) throw new ArgumentNullException("args");

      var customDescriptors = new List<IComponentDescriptor>(args.Length);
      // A null argument does not abort creation: its ArgumentNullException is caught below and
      // logged, and that argument is skipped, so construction continues with the remaining ones.
      for (var i = 0; i < args.Length; i++)
      {
        try
        {
          if (args[i] == null)
          {
            throw new ArgumentNullException(string.Format("The custom argument at index {0:N0} is Null.", i), (Exception) null);
          }

          var descriptor = new ObjectComponentDescriptor(args[i]);
          customDescriptors.Add(descriptor);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }

      var container = new FactoryComponentContainer(lifetime, string.Format("Factory({0})", objecttype.Name.QuoteIfNeeded()));
      container.RegisterDescriptors(lifetime, customDescriptors);
      if (parent != null)
      {
        // Chaining happens after the arguments are registered and before the target descriptor is
        // added, so the chain is in place before Compose builds the target.
        container.ChainTo(parent);
      }
      var typeDescriptor = new TypeComponentDescriptor(container, objecttype);
      container.RegisterDescriptors(lifetime, new[] {typeDescriptor});
      container.Compose();
      // The instance is read only after Compose; a null result becomes an
      // InvalidOperationException naming the type.
      var instance = typeDescriptor.Instance;
      if (instance == null)
      {
        throw new InvalidOperationException(string.Format("The instance of {0} could not be factored.", objecttype.Name.QuoteIfNeeded()));
      }

      return instance;
    }
  }
}
