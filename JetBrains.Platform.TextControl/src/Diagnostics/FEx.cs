using System;
using JetBrains.Annotations;

namespace JetBrains.TextControl.Diagnostics {
  /// <summary>
  /// Partial application of delegates: the Beta forms fix the second argument.
  /// </summary>
  public static class FEx {
    /// <summary>
    /// An action of the first argument only, calling <paramref name="F"/> with
    /// <paramref name="beta"/> as the second argument.
    /// </summary>
    [NotNull]
    public static Action<TAlpha> BetaY<TAlpha, TBeta>([NotNull] Action<TAlpha, TBeta> F, TBeta beta) {
      if (F == null) throw new ArgumentNullException("F");
      return alpha => F(alpha, beta);
    }
  }
}
