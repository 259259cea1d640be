/*
 * Serializable snapshot of one exception report, and the form that ExceptionManager writes to and
 * reads from storage files. It can be built empty, from a live Exception (hash, rendered text,
 * summary, type and Data dictionary), or from a live ExceptionData, and ToExceptionData turns it
 * back into one. Extra header lines are kept as a single string under ExternalDataKey in the
 * exception's Data dictionary. They surface through HeaderText and TechnicalInformation.
 */
using System;
using System.Collections;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  [Serializable]
  public class PersistableExceptionData
  {
    [NotNull]
    protected string myHash;

    public static readonly string ExternalDataKey = "ExceptionReporterExternalData";

    /// <summary>
    /// A new record starts as Created with a count of one, stamped with the current time unless a
    /// time is given.
    /// </summary>
    public PersistableExceptionData(Version productVersion = null, DateTime? whenHappened = null)
    {
      ProductVersion = productVersion;
      Status = ExceptionDataStatus.Created.ToString();
      NumberOfTimesHappened = 1;
      WhenLastHappened = whenHappened != null ? whenHappened.Value : DateTime.Now;
    }

    /// <summary>
    /// The null check runs after the base constructor, so only the defaults are set before it
    /// throws.
    /// </summary>
    public PersistableExceptionData([NotNull] Exception exception, Version productVersion = null, DateTime? whenHappened = null)
      : this(productVersion, whenHappened)
    {
      if (exception == null)
        throw new ArgumentNullException("exception");

      myHash = ExceptionHelper.GetExceptionHash(exception);
      RenderedException = ExceptionRenderer.RenderException(exception);
      Message = RenderedException.Message;
      Summary = ExceptionHelper.GetExceptionSummary(exception);
      ExceptionType = exception.GetType();
      Data = exception.Data;
    }

    /// <summary>
    /// Copies the live entry's current count, status, server action, time and rendered text, so its
    /// file reflects the latest state.
    /// </summary>
    public PersistableExceptionData([NotNull] ExceptionData exceptionData)
      : this(exceptionData.ProductVersion, exceptionData.WhenLastHappenedProperty.Value)
    {
      NumberOfTimesHappened = exceptionData.NumberOfTimesHappenedProperty.Value;
      Status = exceptionData.StatusProperty.Value.ToString();
      ServerAction = exceptionData.ServerActionProperty.Value;
      WhenLastHappened = exceptionData.WhenLastHappenedProperty.Value;
      RenderedException = exceptionData.RenderedException;
      Message = RenderedException.Message;
      Summary = exceptionData.Summary;
      myHash = exceptionData.Hash;
      ExceptionType = exceptionData.ExceptionType;
      Data = exceptionData.Data;
    }

    public DateTime WhenLastHappened { get; protected set; }

    public int NumberOfTimesHappened { get; protected set; }

    public string Status { get; set; }

    public ExceptionSubmissionResult ServerAction { get; protected set; }

    public string PersistedFileName { get; set; }

    [CanBeNull]
    public Version ProductVersion { get; protected set; }

    public ExceptionText RenderedException { get; protected set; }

    public string StackTrace { get; protected set; }

    public string Summary { get; protected set; }

    public string Message { get; set; }

    public IDictionary Data { get; protected set; }

    public Type ExceptionType { get; protected set; }

    public string Hash { get { return myHash; } }

    public string FullStacktrace
    {
      get { return RenderedException.FullText; }
    }

    public string HeaderText
    {
      // A missing key or a value that is not a string yields an empty header.
      get { return Data[ExternalDataKey] as string ?? ""; }
    }

    public string TechnicalInformation
    {
      get { return HeaderText.AppendLine(FullStacktrace); }
    }

    /// <summary>
    /// Appends one line to the external header stored in the exception's Data dictionary. For
    /// example, "A" plus "B" gives "A", a newline, then "B", and the first line is stored without a
    /// leading newline.
    /// </summary>
    public static void AddExternalDataLine(Exception ex, string line)
    {
      var data = ex.Data[ExternalDataKey] as string ?? "";
      if (!StringUtil.IsEmpty(data))
      {
        data += Environment.NewLine;
      }
      ex.Data[ExternalDataKey] = data + line;
    }

    /// <summary>
    /// The new entry is bound to the given lifetime.
    /// </summary>
    public ExceptionData ToExceptionData(Lifetime lifetime)
    {
      return new ExceptionData(lifetime, this);
    }
  }
}
