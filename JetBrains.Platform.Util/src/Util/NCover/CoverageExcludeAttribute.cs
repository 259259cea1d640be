using System;

namespace JetBrains.Util.NCover
{
  /// <summary>
  /// Marks code that coverage tools leave out of their figures (trivial accessors and the like).
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
  public sealed class CoverageExcludeAttribute : Attribute
  {
  }
}
