/*
 * Represents a render theme as an ordered array of aspects and gives it value equality. The
 * private constructor accepts only non-null aspects already sorted ascending by priority, so
 * instances come from Default, FromSingleAspect or FromAspectsUnsorted, which first drops
 * duplicate name-value pairs and then sorts. Equality and hashing walk the aspects position by
 * position, and since aspect equality ignores priority, two themes match when they hold the same
 * names and values in the same order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;


namespace JetBrains.UI.Icons
{
  /// <summary>
  /// Describes a way to render a themed icon.
  /// </summary>
  public sealed class IconTheme
      : IEquatable<IconTheme>
  {
    public static readonly IconTheme Default = new IconTheme(new IconThemeAspect[] { });


    /// <summary>
    /// The aspects of the theme, sorted ascending by priority.
    /// </summary>
    [NotNull]
    public readonly IconThemeAspect[] Aspects;


    IconTheme([NotNull] IconThemeAspect[] aspects)
    {
      if (aspects == null)
        throw new ArgumentNullException( "aspects" );

      // Scans from the end, so each aspect's priority must not exceed the one after it; ties pass.
      // For priorities 2 then 1, the scan records 1 at index 1 and throws at index 0.
      double previousPriority = double.MaxValue;
      for( int i = aspects.Length - 1; i >= 0; i-- )
      {
        if( aspects[i] == null )
          throw new InvalidOperationException( "All aspects in the list must be non-Null." );
        if( aspects[i].AspectPriority > previousPriority )
        {
          var ex = new InvalidOperationException( "The aspects list must be sorted by priority, ascending." );
          throw ex;
        }
        previousPriority = aspects[i].AspectPriority;
      }

      // The array is kept as given; every factory here hands in a freshly built array.
      Aspects = aspects;
    }


    /// <summary>
    /// Gets an IconTheme instance from its sorted set of aspects, easy and fast if the sequence is already ordered ascending by priorities.
    /// </summary>
    [NotNull]
    public static IconTheme FromAspectsUnsorted([NotNull] IEnumerable<IconThemeAspect> unsortedAspects)
    {
      List<IconThemeAspect> aspects = new List<IconThemeAspect>();
      foreach (IconThemeAspect aspect in unsortedAspects)
      {
        // Looks for a kept aspect with the same name and value; only a strictly lower incoming
        // priority replaces it, so (a,v,5) then (a,v,2) keeps priority 2, and a later (a,v,3) is
        // dropped.
        int remove = 0 ; 
        for (; remove < aspects.Count; remove++)
        {
          if (aspects[remove].AspectName != aspect.AspectName || aspects[remove].AspectValue != aspect.AspectValue)
            continue;
          if (!(aspect.AspectPriority < aspects[remove].AspectPriority))
            break;
          aspects[remove] = aspect;
          break;
        }
        // Both breaks leave the index inside the list, so reaching the end means no match was
        // found and the aspect is new.
        if (remove >= aspects.Count)
          aspects.Add(aspect);
      }

      // List.Sort is not stable, so distinct aspects with equal priority get no guaranteed
      // relative order.
      aspects.Sort(delegate(IconThemeAspect α, IconThemeAspect β) { return α.AspectPriority.CompareTo(β.AspectPriority); });
      return new IconTheme(aspects.ToArray());
    }


    /// <summary>
    /// Gets an IconTheme instance from a single aspect. Be careful about performance.
    /// </summary>
    [NotNull]
    public static IconTheme FromSingleAspect([NotNull] IconThemeAspect aspect)
    {
      if (aspect == null)
        throw new ArgumentNullException( "aspect" );

      return new IconTheme(new IconThemeAspect[] { aspect });
    }



    public static bool operator == (IconTheme left, IconTheme right)
    {
      return Equals( left, right );
    }

    public static bool operator != (IconTheme left, IconTheme right)
    {
      return !Equals( left, right );
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals( null, obj )) return false;
      if (ReferenceEquals( this, obj )) return true;
      if (obj.GetType() != typeof( IconTheme )) return false;
      return Equals( (IconTheme) obj );
    }

    public override int GetHashCode()
    {
      int x = 0;
      for( int i = Aspects.Length - 1; i >= 0; i-- )
        x = x*397 ^ Aspects[i].GetHashCode();
      return x;
    }

    /// <summary>
    /// Two aspects render as "{ a | b }" and none as "{ }".
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("{ ");
      for( int i = 0; i < Aspects.Length; i++ )
      {
        if( i > 0 )
          sb.Append( "| " );
        sb.Append( Aspects[i] );
        sb.Append( ' ' );
      }
      sb.Append( '}' );
      return sb.ToString();
    }





    #region IEquatable<IconTheme> Members

    /// <inheritdoc/>
    public bool Equals(IconTheme other)
    {
      if (ReferenceEquals( null, other )) return false;
      if (ReferenceEquals( this, other )) return true;

      if (Aspects.Length != other.Aspects.Length)
        return false;

      for( int i = Aspects.Length - 1; i >= 0; i-- )
        if( !Aspects[ i ].Equals( other.Aspects[ i ] ) )
          return false;

      return true;
    }

    #endregion
  }
}
