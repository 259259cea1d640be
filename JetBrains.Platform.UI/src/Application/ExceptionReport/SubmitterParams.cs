/*
 * Carries the inputs of one exception submission: the exception, the user's description,
 * credentials, build number, proxy and the text of an earlier exception, all set once by the
 * constructor.
 */
using System;
using System.Net;
using JetBrains.Annotations;

namespace JetBrains.Application.ExceptionReport
{
  public class SubmitterParams
  {
    public readonly Exception Exception;
    public readonly string Description;
    public readonly string UserName;
    public readonly string Password;
    public readonly int BuildNumber;
    public readonly IWebProxy proxy;

    [CanBeNull]
    public readonly string PreviousExceptionText;

    /// <summary>
    /// previousException becomes PreviousExceptionText and may be null.
    /// </summary>
    public SubmitterParams(Exception exception, string description, string userName, string password, int buildNumber, IWebProxy proxy, string previousException)
    {
      Exception = exception;
      PreviousExceptionText = previousException;
      Description = description;
      UserName = userName;
      Password = password;
      BuildNumber = buildNumber;
      this.proxy = proxy;
    }
  }
}
