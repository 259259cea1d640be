/*
 * A mutable global flag, true by default, for standard precondition checks in helper methods.
 */
using JetBrains.Annotations;

namespace JetBrains.DataFlow.StandardPreconditions
{
  public static class StandardPreconditionOptions
  {
    public static bool UseStandardPreconditionsInHelperMethods = true;
  }
}
