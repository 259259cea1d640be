/*
 * Two data holders: the outcome of a submission with its thread id, update flag and request XML,
 * and event arguments that carry a progress message.
 */
using System;
using System.Xml;

namespace JetBrains.Application.ExceptionReport
{
  public class SubmissionResult
  {
    public readonly bool IsUpdated;
    public readonly XmlDocument RequestDescription;
    public readonly int ThreadId;

    public SubmissionResult(int threadId, bool isUpdated, XmlDocument requestDescription)
    {
      ThreadId = threadId;
      IsUpdated = isUpdated;
      RequestDescription = requestDescription;
    }
  }

  public class SubmitProgressEventArgs : EventArgs
  {
    public string Message;

    public SubmitProgressEventArgs(string message)
    {
      Message = message;
    }
  }
}
