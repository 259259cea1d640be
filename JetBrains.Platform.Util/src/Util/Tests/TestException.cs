/*
 * Exception type for test harness failures, with Expect asserting that an action throws a given
 * exception type after looking through LoggerException wrappers.
 */
using System;

namespace JetBrains.Util.Tests
{
  public class TestException : ApplicationException
  {
    public TestException(string message)
      : base(message)
    {
    }

    public static void Expect<TException>(Action action) where TException : Exception
    {
      if (typeof(TException) == typeof(Exception))
      {
        throw new InvalidOperationException("Please specify a specific exception instead of “any”.");
      }

      // Any type that LoggerException can be assigned to, LoggerException itself included, is
      // refused here.
      if (typeof(TException).IsAssignableFrom(typeof(LoggerException)))
      {
        throw new InvalidOperationException("The Logger Exception cannot be expected. It's unwrapped to reveal the inner exception when caught.");
      }

      try
      {
        action();
      }
      catch (Exception e)
      {
        //while we're expecting exceptions, we want to see actual exception types rather than logging-mandated ones
        while (e is LoggerException && e.InnerException != null)
          e = e.InnerException;

        if (e is TException)
        {
          return;
        }
        // A bare throw rethrows the exception originally caught, wrappers included, not the
        // unwrapped e.
        throw;
      }
      // Reached only when action returned without throwing.
      ThrowExpectedThrow(typeof(TException));
    }

    public static void ThrowExpectedThrow(Type typeException)
    {
      throw new TestException(string.Format("The code was expected to throw an exception of type {0}.", typeException));
    }
  }
}
