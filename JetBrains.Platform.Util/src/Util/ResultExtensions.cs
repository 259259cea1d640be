using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Provides extension methods for <see cref="OperationResult"/>.
  /// </summary>
  public static class ResultExtensions
  {
    /// <summary>
    /// Checks whether <see cref="OperationResult"/> represents a success outcome.
    /// </summary>
    /// <param name="result">The operation result to check.</param>
    /// 
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="result"/> is <see langword="null"/>.</para>
    /// </exception>
    /// 
    /// <returns>
    /// <para>
    /// <see langword="true"/> if <paramref name="result"/> represents a success outcome; 
    /// otherwise <see langword="false"/>.
    /// </para>
    /// </returns>
    public static bool IsSuccess([NotNull] this OperationResult result)
    {
      if (result == null) throw new ArgumentNullException("result");
      // Only Type is compared; no other member of the result is consulted.
      return result.Type == OperationResultType.Success;
    }

    /// <summary>
    /// Checks whether <see cref="OperationResult"/> represents a fail outcome.
    /// </summary>
    /// <param name="result">The operation result to check.</param>
    /// 
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="result"/> is <see langword="null"/>.</para>
    /// </exception>
    /// 
    /// <returns>
    /// <para>
    /// <see langword="true"/> if <paramref name="result"/> represents a fail outcome; 
    /// otherwise <see langword="false"/>.
    /// </para>
    /// </returns>
    public static bool IsFail([NotNull] this OperationResult result)
    {
      if (result == null) throw new ArgumentNullException("result");
      // If Type holds any other value, both IsSuccess and IsFail return false.
      return result.Type == OperationResultType.Fail;
    }
  }
}
