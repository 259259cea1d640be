using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.Application.Settings
{
  /// <summary>
  /// The contexts a bound settings store works in: values are read through the mounts of the narrow
  /// context, and written to the first writable mount of the wide one (none: read-only).
  /// </summary>
  public class ContextRange
  {
    [NotNull] public readonly Func<Lifetime, DataContexts, IDataContext> FGetNarrowContext;
    [CanBeNull] public readonly Func<Lifetime, DataContexts, IDataContext> FGetWideContext;

    private static readonly Func<Lifetime, DataContexts, IDataContext> FGetApplicationWideContext = (lifetime, contexts) => contexts.Empty;

    private ContextRange([NotNull] Func<Lifetime, DataContexts, IDataContext> FGetNarrowContext, [CanBeNull] Func<Lifetime, DataContexts, IDataContext> FGetWideContext)
    {
      if (FGetNarrowContext == null)
        throw new ArgumentNullException("FGetNarrowContext");
      this.FGetNarrowContext = FGetNarrowContext;
      this.FGetWideContext = FGetWideContext;
    }

    /// <summary>
    /// Reads and writes the settings of the whole application, outside of any narrower context.
    /// </summary>
    [NotNull]
    public static ContextRange ApplicationWide
    {
      get { return new ContextRange(FGetApplicationWideContext, FGetApplicationWideContext); }
    }

    /// <summary>
    /// Reads in the given context and writes to the application-wide layers only.
    /// </summary>
    [NotNull]
    public static ContextRange Smart([NotNull] Func<Lifetime, DataContexts, IDataContext> FGetContext)
    {
      return new ContextRange(FGetContext, FGetApplicationWideContext);
    }

    [NotNull]
    public static ContextRange Smart([NotNull] IDataContext context)
    {
      if (context == null)
        throw new ArgumentNullException("context");
      return Smart((lifetime, contexts) => context);
    }

    /// <summary>
    /// Reads in the given context and writes to the first writable mount of the same context.
    /// </summary>
    [NotNull]
    public static ContextRange ManuallyRestrictWritesToOneContext([NotNull] Func<Lifetime, DataContexts, IDataContext> FGetContext)
    {
      return new ContextRange(FGetContext, FGetContext);
    }

    [NotNull]
    public static ContextRange Custom([NotNull] Func<Lifetime, DataContexts, IDataContext> FGetNarrowContext, [CanBeNull] Func<Lifetime, DataContexts, IDataContext> FGetWideContext)
    {
      return new ContextRange(FGetNarrowContext, FGetWideContext);
    }
  }
}
