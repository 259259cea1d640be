/*
 * Runtime assertion helpers that throw AssertionException on failure. Every Assert and
 * AssertNotNull overload is Conditional on JET_MODE_ASSERT, so unless the calling code is compiled
 * with that symbol, the call and its argument expressions are dropped entirely. When the call is
 * kept, a false condition or a null value is routed to the matching Fail overload. Fail overloads
 * are not conditional and always throw, formatting the message with string.Format when arguments
 * are supplied.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;


namespace JetBrains.Util
{
  [Localizable(false)]
  public static class Assertion
  {
    /// <summary>
    /// The annotations tell analysis tools that execution does not continue past a false condition;
    /// the method itself only forwards to Fail.
    /// </summary>
    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:false=>void")]
    [System.Diagnostics.Contracts.Pure]
    public static void Assert(bool condition, [NotNull] string message)
    {
      if (!condition)
        Fail(message);
    }

    /// <summary>
    /// Generic arguments avoid boxing on the passing path, because arg is converted to object only
    /// when the condition is false and Fail is called.
    /// </summary>
    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:false=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void Assert<T>(bool condition, [NotNull] string message, T arg)
    {
      if (!condition)
        Fail(message, arg);
    }


    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:false=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void Assert<T1, T2>(bool condition, [NotNull] string message, T1 arg1, T2 arg2)
    {
      if (!condition)
        Fail(message, arg1, arg2);
    }

    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:false=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void Assert<T1, T2, T3>(bool condition, [NotNull] string message, T1 arg1, T2 arg2, T3 arg3)
    {
      if (!condition)
        Fail(message, arg1, arg2, arg3);
    }

    /// <summary>
    /// With params, the argument array is built at every compiled-in call, even when the condition
    /// holds, unlike the generic overloads above.
    /// </summary>
    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:false=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
        public static void Assert(bool condition, [NotNull] string message, params object[] args)
    {
      if (!condition)
        Fail(message, args);
    }

    /// <summary>
    /// Declared void but never returns; ContractAnnotation "=&gt;void" conveys that to analyzers
    /// only, so the C# compiler still needs the caller's own return or throw after it.
    /// </summary>
    [AssertionMethod, ContractAnnotation("=>void"),
    System.Diagnostics.Contracts.Pure]
    public static void Fail([NotNull] string message)
    {
      throw new AssertionException(message);
    }

    /// <summary>
    /// A malformed message, or a placeholder beyond the supplied arguments, makes string.Format
    /// throw FormatException instead of AssertionException.
    /// </summary>
    [AssertionMethod, ContractAnnotation("=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void Fail([NotNull] string message, object arg)
    {
      throw new AssertionException(string.Format(message, arg));
    }

    [AssertionMethod, ContractAnnotation("=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void Fail([NotNull] string message, object arg1, object arg2)
    {
      throw new AssertionException(string.Format(message, arg1, arg2));
    }

    [AssertionMethod, ContractAnnotation("=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void Fail([NotNull] string message, object arg1, object arg2, object arg3)
    {
      throw new AssertionException(string.Format(message, arg1, arg2, arg3));
    }

    [AssertionMethod, ContractAnnotation("=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void Fail([NotNull] string message, params object[] args)
    {
      // When IsNullOrEmpty holds for args, the message is used as is, so literal braces in it are
      // not parsed as placeholders.
      throw new AssertionException(args.IsNullOrEmpty() ? message : string.Format(message, args));
    }

    /// <summary>
    /// Checks the boxed reference only: a Nullable without a value boxes to null and fails, while
    /// any other value type always passes.
    /// </summary>
    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:null=>void"),
    System.Diagnostics.Contracts.Pure]
    public static void AssertNotNull(object condition, [NotNull] string message)
    {
      if (condition == null)
        Fail(message);
    }

    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:null=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void AssertNotNull(object condition, [NotNull] string message, object arg)
    {
      if (condition == null)
        Fail(message, arg);
    }

    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:null=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void AssertNotNull(object condition, [NotNull] string message, object arg1, object arg2)
    {
      if (condition == null)
        Fail(message, arg1, arg2);
    }

    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:null=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void AssertNotNull(object condition, [NotNull] string message, object arg1, object arg2, object arg3)
    {
      if (condition == null)
        Fail(message, arg1, arg2, arg3);
    }

    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod, ContractAnnotation("condition:null=>void"),
    StringFormatMethod("message"),
    System.Diagnostics.Contracts.Pure]
    public static void AssertNotNull(object condition, [NotNull] string message, params object[] args)
    {
      if (condition == null)
        Fail(message, args);
    }

    /// <summary>
    /// Nested type thrown by every Fail overload; it adds nothing to Exception beyond the message
    /// constructor.
    /// </summary>
    public class AssertionException : Exception
    {
      public AssertionException(string message)
        : base(message)
      {
      }
    }
  }
}
