/*
 * Creates and combines lifetime definitions. Define builds a definition, lets an optional callback
 * set it up, then nests it under a parent lifetime. Using runs a callback under a definition
 * nested in EternalLifetime.Instance and terminates it when the callback returns or throws.
 * CreateIntersection2 nests one definition under several parents, so per its summary it ends with
 * the first of them to end. Synchronize ties definitions together so that ending one ends the
 * others. The remaining Create overloads and the parent-less Define only throw
 * NotSupportedException.
 */
using System;
using System.Diagnostics;
using JetBrains.Util;
using JetBrains.Annotations;
using ILogger = JetBrains.Util.ILogger;


namespace JetBrains.DataFlow
{
  public static class Lifetimes
  {
    [Obsolete("Use Define().")]
    [NotNull]
    public static ObsoleteLifetimeAndDefinitionAtTheSameTime CreateAtomic([InstantHandle][NotNull] Action<Lifetime> FAtomic)
    {
      if (FAtomic == null) throw new ArgumentNullException("FAtomic");
      // The explicit cast goes through the compound type's implicit conversion from
      // LifetimeDefinition, which wraps the definition in a new compound on each call; the
      // caller's callback only ever sees the lifetime, not the definition.
      return (ObsoleteLifetimeAndDefinitionAtTheSameTime) EternalLifetime.Instance.Define(FAtomic: (definition, lifetime) => FAtomic(lifetime));
    }

    /// <summary>
    /// Used as the id whenever Define gets a null or empty one, and for every intersection
    /// definition.
    /// </summary>
    public static readonly string AnonymousLifetimeId = "Anonymous";


    public static void Using([NotNull][InstantHandle] Action<Lifetime> F)
    {
      if (F == null) throw new ArgumentNullException("F");
      var definition = EternalLifetime.Instance.Define("Using");
      try {
        // Terminate sits in finally, so the lifetime ends on return and on exception alike; the
        // eternal parent never ends, so nothing else would terminate it.
        F(definition.Lifetime);
      } finally {
        definition.Terminate();
      }
    }

    public static TRetVal Using<TRetVal>([NotNull][InstantHandle] Func<Lifetime, TRetVal> F)
    {
      if (F == null) throw new ArgumentNullException("F");
      var definition = EternalLifetime.Instance.Define("Using");
      try {
        return F(definition.Lifetime);
      } finally {
        definition.Terminate();
      }
    }

    /// <summary>
    /// The callback runs before the definition is attached, so whatever it registers is in place
    /// before the parent can reach the child; if the callback already terminates the definition,
    /// attaching is skipped.
    /// </summary>
    [NotNull]
    public static LifetimeDefinition Define(
      [NotNull] this Lifetime lifetime,
      [CanBeNull] string id = null,
      [CanBeNull][InstantHandle] Action<LifetimeDefinition, Lifetime> FAtomic = null,
      [CanBeNull] ILogger logger = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (id.IsEmpty()) 
        id = AnonymousLifetimeId;

      // A null logger falls back to Util.Logger.Interface.
      var result = new LifetimeDefinition(id, Lifetime.LifetimeFlags.Default, logger ?? Util.Logger.Interface);
      try
      {
        if (FAtomic != null)
          FAtomic(result, result.Lifetime);
        if (!result.IsTerminated)
          lifetime.AttachNested(result, true);
      }
      catch
      {
        // A failing callback or attach terminates the half-built definition before rethrowing, so
        // the actions it registered still run.
        result.Terminate();
        throw;
      }

      return result;
    }

    [Obsolete("Will be replaced with CreateIntersection2 so that you'd be thinking of who terminates the intersection lifetime.")]
    [NotNull]
    public static Lifetime CreateIntersection([NotNull] params Lifetime[] lifetimes)
    {
      return CreateIntersection2(lifetimes).Lifetime;
    }

    [NotNull]
    public static LifetimeDefinition CreateIntersection2([NotNull] params Lifetime[] lifetimes)
    {
      return CreateIntersection2(Util.Logger.Interface, lifetimes);
    }

    /// <summary>
    /// Creates a cross-section slice of a given set of lifetimes.
    /// </summary>
    /// <param name="logger">The logger to report the situations when the intersection lifetimes are terminated too early.</param>
    /// <param name="lifetimes">The lifetimes to intersect with.</param>
    /// <returns>The lifetime that will be terminated as soon as one of the parent lifetimes is terminated.</returns>
    [NotNull]
    public static LifetimeDefinition CreateIntersection2([NotNull] ILogger logger, [NotNull] params Lifetime[] lifetimes)
    {
      if (logger == null) throw new ArgumentNullException("logger");

      // The same definition is given to every parent, and the caller holds it and may also
      // terminate it directly.
      var result = new LifetimeDefinition(AnonymousLifetimeId, Lifetime.LifetimeFlags.Default, logger);
      for (var i = 0; i < lifetimes.Length; i++)
      {
        var lifetime = lifetimes[i];
        // The null check runs per element, so the elements before a null one already have the
        // definition attached when the exception is thrown.
        if (lifetime == null)
        {
          var ane = new ArgumentNullException("lifetimes", "All of the lifetimes must be non-Null.");
          throw ane;
        }
        lifetime.AttachNested(result, false);
      }
      return result;
    }

    public static void Synchronize([NotNull] params LifetimeDefinition[] definitions)
    {
      if (definitions == null) throw new ArgumentNullException("definitions");

      // For N definitions this registers N-1 actions on each lifetime; for example, three
      // definitions get two each, six in all. Ending any one of them terminates every other.
      foreach (var d in definitions)
      {
        // Checked as the outer loop reaches each element, so the definitions before a null one
        // already carry their actions when it throws.
        if (d == null)
          throw new ArgumentNullException("definitions", "All definitions must be non-Null.");

        foreach (var d1 in definitions)
          if (ReferenceEquals(d, d1)) continue;
          else d.Lifetime.AddAction(() => d1.Terminate());
      }
    }

    [Obsolete("Use Define() or Using(), or even better get your lifetime from your owner.")]
    public static ObsoleteLifetimeAndDefinitionAtTheSameTime Create()
    {
      throw new NotSupportedException("Obsolete.");
    }

    [Obsolete("Use Define() or Using(), or even better get your lifetime from your owner.")]
    public static ObsoleteLifetimeAndDefinitionAtTheSameTime Create(bool finalize)
    {
      throw new NotSupportedException("Obsolete.");
    }


    [Obsolete("Specify explicitly whether you'd like to assert that this lifetime is ever terminated. In most cases, this overload was used by mistake. Use Define().")]
    [DebuggerStepThrough]
    public static ObsoleteLifetimeAndDefinitionAtTheSameTime Create([CanBeNull] string id)
    {
      throw new NotSupportedException("Obsolete.");
    }

    [Obsolete("Use Define(), or even better get your lifetime from your owner. If you would like to assert termination, call EnsureEverTerminated on the lifetime.")]
    [DebuggerStepThrough]
    public static ObsoleteLifetimeAndDefinitionAtTheSameTime Create([CanBeNull] string id, bool finalize)
    {
      throw new NotSupportedException("Obsolete.");
    }

    [NotNull]
    [Obsolete("Pass in the parent lifetime.")]
    public static LifetimeDefinition Define([NotNull][InstantHandle] Action<LifetimeDefinition, Lifetime> FAtomic)
    {
      throw new NotSupportedException("Obsolete.");
    }
  }
}
