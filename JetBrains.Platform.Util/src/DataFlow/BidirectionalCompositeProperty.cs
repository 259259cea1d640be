/*
 * Builds a two-source composite whose target can also be written: a value set on the target is
 * split by two decomposer functions and written back into both sources. The base class still
 * recomposes the target from the sources. This subclass keeps the target writable and adds the
 * reverse path. The Compose extension covers the case where the target is a Pair of the two source
 * values.
 */
using System;
using System.Linq;

using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public class BidirectionalCompositeProperty<TSourceOne, TSourceTwo, TTarget> : CompositeProperty<TSourceOne, TSourceTwo, TTarget> {
    /// <summary>
    /// Private marker passed as the cookie when writing back to the sources. A change of the target
    /// that carries it is cancelled in BeforeChange.
    /// </summary>
    private readonly object _cookie = new object();

    protected BidirectionalCompositeProperty(Lifetime lifetime, [NotNull] IProperty<TSourceOne> propertySourceOne, [NotNull] IProperty<TSourceTwo> propertySourceTwo, [NotNull] ComposerDelegate composer, [NotNull] Func<TTarget, TSourceOne> decomposerOne, [NotNull] Func<TTarget, TSourceTwo> decomposerTwo) : base(lifetime, propertySourceOne, propertySourceTwo, composer)
    {
      if (decomposerOne == null)
        throw new ArgumentNullException("decomposerOne");
      if (decomposerTwo == null)
        throw new ArgumentNullException("decomposerTwo");
      // These handlers are added only after the base constructor has set the first composed target
      // value, so that first value is not split back into the sources.
      Target.BeforeChange.Advise(lifetime, args => {
          if (args.Cookie == _cookie)
            args.Cancel = true;
      });
      Target.Change.Advise(lifetime, args => {
          if (args.HasNew)
          {
            SourceOne.SetValue(decomposerOne(args.New), _cookie);
            SourceTwo.SetValue(decomposerTwo(args.New), _cookie);
          }
      });
    }

    /// <summary>
    /// Returns the property unchanged, so the target is not made read-only and callers can set it.
    /// </summary>
    protected override Property<TTarget> DecorateProperty(Lifetime lifetime, Property<TTarget> property)
    {
      return property;
    }

    public static IProperty<TTarget> Create(Lifetime lifetime, IProperty<TSourceOne> propertySourceOne, IProperty<TSourceTwo> propertySourceTwo, ComposerDelegate composer, [NotNull] Func<TTarget, TSourceOne> decomposerOne, [NotNull] Func<TTarget, TSourceTwo> decomposerTwo)
    {
      return new BidirectionalCompositeProperty<TSourceOne, TSourceTwo, TTarget>(lifetime, propertySourceOne, propertySourceTwo, composer, decomposerOne, decomposerTwo).Target;
    }
  }

  public static class BidirectionalCompositePropertyEx
  {
    /// <summary>
    /// Example: setting the result to Pair (x, y) writes x into p1 and y into p2.
    /// </summary>
    public static IProperty<Pair<T1,T2>> Compose<T1,T2>(this IProperty<T1> p1, Lifetime lifetime, IProperty<T2> p2)
    {
      return BidirectionalCompositeProperty<T1,T2, Pair<T1,T2>>.Create(lifetime, p1, p2, Pair.Of<T1, T2>, p => p.First, p => p.Second);
    }
  }
}
