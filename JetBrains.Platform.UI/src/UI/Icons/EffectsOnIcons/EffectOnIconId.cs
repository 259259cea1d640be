/*
 * An immutable icon identifier describing a base icon with up to three visual effects: extra
 * transparency, recoloring to a single color, and blur. The constructor rejects values that could
 * not be rendered. Equality and hashing cover all four fields, so two ids describing the same
 * effect on the same base icon are interchangeable as keys.
 */
using System;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.Icons.EffectsOnIcons
{
  public class EffectOnIconId : IconId
  {
    [NotNull]
    public readonly IconId BaseIcon;

    public readonly double Alpha;

    public readonly Color? MonochromeColor;

    public readonly double BlurRadius;

    /// <summary>
    /// The defaults of alpha 1, no color and blur 0 describe the base icon unchanged; alpha must
    /// lie in [0, 1] and the blur radius must be finite and non-negative.
    /// </summary>
    public EffectOnIconId([NotNull] IconId baseicon, double alpha = 1, Color? colorMonochrome = null, double fBlurRadius = 0)
    {
      if (baseicon == null)
        throw new ArgumentNullException(nameof(baseicon));
      if (alpha.IsNanOrInf())
        throw new ArgumentOutOfRangeException(nameof(alpha), alpha, "The alpha value must be a number.");
      if (alpha < 0 || alpha > 1)
        throw new ArgumentOutOfRangeException(nameof(alpha), alpha, "The alpha value must be in the [0..1] range, where 1 means no additional transparency.");
      if (fBlurRadius.IsNanOrInf())
        throw new ArgumentOutOfRangeException(nameof(fBlurRadius), fBlurRadius, "The blur radius value must be a number.");
      if (fBlurRadius < 0)
        throw new ArgumentOutOfRangeException(nameof(fBlurRadius), fBlurRadius, "The blur radius must be nonnegative.");

      BaseIcon = baseicon;
      Alpha = alpha;
      MonochromeColor = colorMonochrome;
      BlurRadius = fBlurRadius;
    }

    /// <summary>
    /// Ids of different types are ordered by ordinal comparison of their type names; a null
    /// argument compares against the empty string, so the result is positive.
    /// </summary>
    public override int CompareTo(IconId otherRaw)
    {
      var other = otherRaw as EffectOnIconId;
      if (other == null)
        return string.Compare(GetType().Name, otherRaw != null ? otherRaw.GetType().Name : "", StringComparison.Ordinal);

      // Within this type, ordering goes by base icon first, then alpha.
      var nComparison = BaseIcon.CompareTo(other.BaseIcon);
      if (nComparison != 0)
        return nComparison;

      // ReSharper disable ImpureMethodCallOnReadonlyValueField
      nComparison = Alpha.CompareTo(other.Alpha);
      if (nComparison != 0)
        return nComparison;
      // ReSharper restore ImpureMethodCallOnReadonlyValueField

      return nComparison;
    }

    /// <summary>
    /// Floats are compared exactly, so alpha 0.5 and 0.5000001 give unequal ids.
    /// </summary>
    public override bool Equals(IconId otherRaw)
    {
      if (ReferenceEquals(null, otherRaw))
        return false;
      if (ReferenceEquals(this, otherRaw))
        return true;

      var other = otherRaw as EffectOnIconId;
      if (other == null)
        return false;

      // ReSharper disable CompareOfFloatsByEqualityOperator
      return Alpha == other.Alpha &&
             MonochromeColor.Equals(other.MonochromeColor) &&
             BlurRadius == other.BlurRadius &&
             BaseIcon.Equals(other.BaseIcon);
      // ReSharper restore CompareOfFloatsByEqualityOperator
    }

    protected override int GetHashCodeCore()
    {
      int hashCode;
      // ReSharper disable ImpureMethodCallOnReadonlyValueField

      hashCode = Alpha.GetHashCode();
      // Each step multiplies the running hash by 239 and XORs in the next field; a null
      // MonochromeColor contributes 0, as Nullable.GetHashCode returns for no value.
      hashCode = (hashCode * 239) ^ MonochromeColor.GetHashCode();
      hashCode = (hashCode * 239) ^ BlurRadius.GetHashCode();
      hashCode = (hashCode * 239) ^ BaseIcon.GetHashCode();

      return hashCode;
    }

    protected override string ToStringCore()
    {
      // Argument 1, the quoted base icon, comes first in the text; with alpha 0.5 and no color it
      // reads like "Base, Alpha=0.50, MonochromeColor=<NULL>, BlurRadius=0.00" under a culture
      // using a period as the decimal separator.
      return string.Format("{1}, Alpha={0:N}, MonochromeColor={2}, BlurRadius={3:N}", 
        Alpha, BaseIcon.ToString().QuoteIfNeeded(), MonochromeColor != null ? MonochromeColor.ToString() : "<NULL>", BlurRadius);
    }
  }
}
