/*
 * Holds one immutable named value with a priority, the unit an icon theme is built from. Identity
 * is the name and value alone: equality, hashing and the operators ignore the priority, which only
 * decides ordering inside a theme.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;


namespace JetBrains.UI.Icons
{
  public sealed class IconThemeAspect
      : IEquatable<IconThemeAspect>
  {
    /// <summary>
    /// The name of the aspect, a key to search the icon overload.
    /// </summary>
    [NotNull] public readonly string AspectName;
    
    /// <summary>
    /// Relative priority of the aspect.
    /// </summary>
    public readonly double AspectPriority;

    /// <summary>
    /// The value of the aspect, a key to search the icon overload.
    /// </summary>
    [NotNull] public readonly string AspectValue;



    /// <summary>
    /// Name and value must be non-null; the priority takes any double.
    /// </summary>
    public IconThemeAspect([NotNull] string aspectName, double aspectPriority, [NotNull] string aspectValue)
    {
      if (aspectName == null)
        throw new ArgumentNullException( "aspectName" );
      if (aspectValue == null)
        throw new ArgumentNullException( "aspectValue" );

      this.AspectName = aspectName;
      this.AspectPriority = aspectPriority;
      this.AspectValue = aspectValue;
    }


    public static bool operator == (IconThemeAspect left, IconThemeAspect right)
    {
      return Equals( left, right );
    }

    public static bool operator != (IconThemeAspect left, IconThemeAspect right)
    {
      return !Equals( left, right );
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals( null, obj )) return false;
      if (ReferenceEquals( this, obj )) return true;
      if (obj.GetType() != typeof( IconThemeAspect )) return false;
      return Equals( (IconThemeAspect) obj );
    }

    public override int GetHashCode()
    {
      // Priority is left out of the hash to stay consistent with Equals.
      return AspectName.GetHashCode()*397 ^ AspectValue.GetHashCode();
    }

    public override string ToString()
    {
      // For example, name Color, value V and priority 2 give IconThemeAspect[Color]=“V”,x2 when
      // neither string needs quoting.
      return string.Format( "IconThemeAspect[{0}]=“{1}”,x{2}",
        AspectName.QuoteIfNeeded(), AspectValue.QuoteIfNeeded(), AspectPriority );
    }



    #region Implementation of IEquatable<IconThemeAspect>

    public bool Equals(IconThemeAspect other)
    {
      if (ReferenceEquals( null, other )) return false;
      if (ReferenceEquals( this, other )) return true;
      // string.Equals compares ordinally and case-sensitively, so names differing only in case are
      // distinct aspects.
      return string.Equals( AspectName, other.AspectName ) && string.Equals( AspectValue, other.AspectValue );
    }

    #endregion
  }
}
