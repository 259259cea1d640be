using System;
using System.Collections.Generic;

namespace JetBrains.SyneLio.Utils.ErrorManagement
{
  /// <summary>
  /// The errors of one piece of work, kept in the order they were reported.
  /// </summary>
  public class ErrorManager : IErrorManager
  {
    private readonly List<string> myErrors = new List<string>();

    public void Catch(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        ReportError("{0}", e.Message);
      }
    }

    public void ReportError(string format, params object[] args)
    {
      myErrors.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
    }

    public bool HasErrors
    {
      get { return myErrors.Count > 0; }
    }

    public string GetErrorsSummary()
    {
      return string.Join(Environment.NewLine, myErrors.ToArray());
    }
  }
}
