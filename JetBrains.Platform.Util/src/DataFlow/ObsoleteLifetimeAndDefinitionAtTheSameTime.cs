using System;
using System.Diagnostics;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Consider this a temporary structure until lifetime does not create and terminate lifetime implicitly.
  /// </summary>
  [DebuggerStepThrough][Obsolete("Lifetime and LifetimeDefinition are now separated.")]
  public sealed class ObsoleteLifetimeAndDefinitionAtTheSameTime : IDisposable
  {
    public readonly Lifetime Lifetime;
    public readonly LifetimeDefinition LifetimeDefinition;

    /// <summary>
    /// Wraps an existing definition and exposes it together with its lifetime, so old code that
    /// both used and ended one object keeps working.
    /// </summary>
    public ObsoleteLifetimeAndDefinitionAtTheSameTime([NotNull] LifetimeDefinition lifetimeDefinition)
    {
      if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
      LifetimeDefinition = lifetimeDefinition;
      Lifetime = lifetimeDefinition.Lifetime;
    }

    public bool IsEmpty
    {
      // True once the lifetime is terminated; it does not reflect how many actions are held.
      get { return Lifetime.IsTerminated; }
    }

    [NotNull]
    public Lifetime AddDispose([NotNull] IDisposable item)
    {
      return Lifetime.AddDispose(item);
    }

    [Obsolete("Pass lifetime to function instead of disposing of its result. If you really have to, use AddDispose().")]
    public Lifetime Add([NotNull] params IDisposable[] disposables)
    {
      return Lifetime.AddDispose(disposables);
    }

    [NotNull]
    public Lifetime AddAction([NotNull] Action action)
    {
      return Lifetime.AddAction(action);
    }

    [NotNull]
    public Lifetime AddBracket([NotNull] Action opening, [NotNull] Action closing)
    {
      return Lifetime.AddBracket(opening, closing);
    }

    /// <summary>
    /// Prolongs lifetime of the given object till the lifetime termination.
    /// </summary>
    /// <returns>The lifetime containing the object.</returns>
    public Lifetime AddRef([NotNull] object @object)
    {
      return Lifetime.AddRef(@object);
    }

    public void Terminate()
    {
      LifetimeDefinition.Terminate();
    }

    /// <summary>
    /// Disposing terminates the definition, so a using block ends the lifetime.
    /// </summary>
    public void Dispose()
    {
      Terminate();
    }

    #region Properties

    public bool IsTerminated
    {
      get { return Lifetime.IsTerminated; }
    }

    #endregion

    #region Transit operators

    /// <summary>
    /// These conversions let the compound be passed wherever a Lifetime or LifetimeDefinition is
    /// expected; the result is the same instance that the field holds.
    /// </summary>
    public static implicit operator Lifetime(ObsoleteLifetimeAndDefinitionAtTheSameTime compound)
    {
      return compound.Lifetime;
    }

    public static implicit operator LifetimeDefinition(ObsoleteLifetimeAndDefinitionAtTheSameTime compound)
    {
      return compound.LifetimeDefinition;
    }

    /// <summary>
    /// Wraps the definition in a new compound each time it is used (fields and using blocks take a
    /// fresh definition this way).
    /// </summary>
    public static implicit operator ObsoleteLifetimeAndDefinitionAtTheSameTime(LifetimeDefinition definition)
    {
      return new ObsoleteLifetimeAndDefinitionAtTheSameTime(definition);
    }

    #endregion
  }
}
