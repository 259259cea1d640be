/*
 * Declares a facade that opens a snapshot at a location, plus an exception that wraps another.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.DotCoverFacade
{
  public interface IDotCoverFacade
  {
    void OpenSnapshot([NotNull] string snapshotLocation);
  }

  public class DotCoverException : ApplicationException
  {
    /// <summary>
    /// Reuses the inner exception's message; a null argument throws NullReferenceException.
    /// </summary>
    public DotCoverException(Exception exception) : base(exception.Message, exception)
    {
    }
  }
}
