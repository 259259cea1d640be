/*
 * Exception for test failures whose text is produced by ExceptionRenderer, with AddData chaining
 * diagnostic entries onto it in one expression.
 */
#define JET_MODE_ASSERT
using System;
using JetBrains.UI.Application;

namespace JetBrains.Util
{
  public class TestFailureException : Exception
  {
    #region Fields

    /// <summary>
    /// Guards ToString and Message, which both fall back to the base Exception text whenever
    /// TryExecute returns false.
    /// </summary>
    readonly LocalReentrancyGuard myReega = new LocalReentrancyGuard();

    #endregion

    #region .ctor

    public TestFailureException(string reason) : base(reason)
    {
    }

    /// <summary>
    /// Attaches diagnostic data (see <see cref="ExceptionEx.AddData{TException}(TException,string,Func{object})"/>) and returns this
    /// exception, so a failure is built in one expression.
    /// </summary>
    public TestFailureException AddData(string name, Func<object> FValue)
    {
      ExceptionEx.AddData(this, name, FValue);
      return this;
    }

    #endregion

    #region Exception

    public override string ToString()
    {
      string retval = null;
      // retval stays null unless the lambda ran, which is why a false result has to switch to
      // base.ToString().
      if (!myReega.TryExecute(() => { retval = ExceptionRenderer.RenderException(this).FullText; }))
        retval = base.ToString();
      return retval;
    }

    public override string Message
    {
      get
      {
        string retval = null;
        if (!myReega.TryExecute(() => { retval = ExceptionRenderer.RenderOuterExceptionMessageAndData(this); }))
          retval = base.Message;
        return retval;
      }
    }

    #endregion
  }
}
