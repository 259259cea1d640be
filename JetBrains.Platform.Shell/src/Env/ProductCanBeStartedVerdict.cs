/*
 * Describes whether a product may start: a resolution plus an optional comment, built only through
 * four factory methods and compared by value. The extension methods turn a verdict into start-up
 * decisions. They treat a null verdict as permission to start, and as neither an error nor a
 * permanent refusal.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Env
{
  public class ProductCanBeStartedVerdict : IEquatable<ProductCanBeStartedVerdict>
  {
    public readonly ProductCanBeStartedResolution Resolution;
    [CanBeNull]
    public readonly string Comment;

    private ProductCanBeStartedVerdict(ProductCanBeStartedResolution resolution, [CanBeNull] string comment)
    {
      Resolution = resolution;
      Comment = comment;
    }

    [NotNull]
    public static ProductCanBeStartedVerdict Affirmative(string message = null)
    {
      return new ProductCanBeStartedVerdict(ProductCanBeStartedResolution.Affirmative, message);
    }

    [NotNull]
    public static ProductCanBeStartedVerdict NegativeTemporary([NotNull] string message)
    {
      // Every negative verdict needs a message: a null or empty one is rejected, with
      // ArgumentNullException even in the empty case.
      if (StringUtil.IsEmpty(message))
        throw new ArgumentNullException("message");
      return new ProductCanBeStartedVerdict(ProductCanBeStartedResolution.NegativeTemporary, message);
    }

    [NotNull]
    public static ProductCanBeStartedVerdict NegativePermanentGraceful([NotNull] string message)
    {
      if (StringUtil.IsEmpty(message))
        throw new ArgumentNullException("message");
      return new ProductCanBeStartedVerdict(ProductCanBeStartedResolution.NegativePermanentGraceful, message);
    }

    [NotNull]
    public static ProductCanBeStartedVerdict NegativePermanentByError([NotNull] string message)
    {
      if (StringUtil.IsEmpty(message))
        throw new ArgumentNullException("message");
      return new ProductCanBeStartedVerdict(ProductCanBeStartedResolution.NegativePermanentByError, message);
    }

    public bool Equals(ProductCanBeStartedVerdict other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Two verdicts are equal when their resolutions match and their comments are equal ordinal
      // strings; two null comments count as equal.
      return Equals(Resolution, other.Resolution) && string.Equals(Comment, other.Comment);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Objects of any other type, including derived types, compare unequal.
      if (obj.GetType() != typeof (ProductCanBeStartedVerdict)) return false;
      return Equals((ProductCanBeStartedVerdict) obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Combines the same two fields as Equals, so equal verdicts hash alike. A null comment
        // contributes 0, and unchecked lets the multiply wrap instead of throwing.
        return (Resolution.GetHashCode()*397) ^ (Comment != null ? Comment.GetHashCode() : 0);
      }
    }

    public static bool operator ==(ProductCanBeStartedVerdict left, ProductCanBeStartedVerdict right)
    {
      // object.Equals handles null on either side before calling the override.
      return Equals(left, right);
    }

    public static bool operator !=(ProductCanBeStartedVerdict left, ProductCanBeStartedVerdict right)
    {
      return !Equals(left, right);
    }

    public override string ToString()
    {
      // Affirmative() with no message prints just the resolution name. With a comment, the comment
      // follows in parentheses, quoted as QuoteIfNeeded decides.
      return StringUtil.IsEmpty(Comment) 
                     ? Resolution.ToString() 
                     : string.Format("{0} ({1})", Resolution, Comment.QuoteIfNeeded());
    }
  }

  public static class ProductCanBeStartedVerdictEx
  {
    public static bool IsAffirmative([CanBeNull] this ProductCanBeStartedVerdict thіs)
    {
      // Null counts as affirmative.
      return thіs == null || thіs.Resolution 
                          == ProductCanBeStartedResolution.Affirmative;
    }

    public static bool ShouldStartShell([CanBeNull] this ProductCanBeStartedVerdict thіs)
    {
      // Gives the same answer as IsAffirmative.
      return thіs == null || thіs.Resolution 
        == ProductCanBeStartedResolution.Affirmative;
    }

    public static bool ShouldBeRunningStandaloneApplicationHost([CanBeNull] this ProductCanBeStartedVerdict thіs)
    {
      // True for null, for the default value of the resolution enum, and for NegativeTemporary.
      return thіs == null || thіs.Resolution
        == default(ProductCanBeStartedResolution)
        || thіs.Resolution == ProductCanBeStartedResolution.NegativeTemporary;
    }

    public static bool IsWithErrors([CanBeNull] this ProductCanBeStartedVerdict thіs)
    {
      // Only NegativePermanentByError counts; null is not an error.
      return thіs != null && thіs.Resolution
        == ProductCanBeStartedResolution.NegativePermanentByError;
    }

    public static bool IsNegativePermanent([CanBeNull] this ProductCanBeStartedVerdict thіs)
    {
      // Both permanent outcomes count, graceful or by error; null and temporary refusals do not.
      return thіs != null && (thіs.Resolution
        == ProductCanBeStartedResolution.NegativePermanentGraceful
        || thіs.Resolution == ProductCanBeStartedResolution.NegativePermanentByError);
    }
  }
}
