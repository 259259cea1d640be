/*
 * Defines the fixed set of report statuses as shared instances and maps their persisted string
 * names back to those instances.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  [Serializable]
  public class ExceptionDataStatus : EnumPattern
  {
    public static readonly ExceptionDataStatus Created = new ExceptionDataStatus("Created");
    public static readonly ExceptionDataStatus Read = new ExceptionDataStatus("Read");
    public static readonly ExceptionDataStatus Muted = new ExceptionDataStatus("Muted");
    public static readonly ExceptionDataStatus SubmissionInProgress = new ExceptionDataStatus("SubmissionInProgress");
    public static readonly ExceptionDataStatus Submited = new ExceptionDataStatus("Submitted");
    public static readonly ExceptionDataStatus SubmittedMuted = new ExceptionDataStatus("SubmittedMuted");

    protected ExceptionDataStatus([NotNull] string name)
      : base(name)
    {
    }

    /// <summary>
    /// Example: "Submitted" returns the Submited instance, whose name is also "Submitted". Null,
    /// other casing or any unknown text throws ArgumentOutOfRangeException, so restoring a record
    /// with such a status fails.
    /// </summary>
    public static ExceptionDataStatus FromString(string status)
    {
      switch (status)
      {
        case "Created": return Created;
        case "Read": return Read;
        case "Muted": return Muted;
        case "Submitted": return Submited;
        case "SubmittedMuted": return SubmittedMuted;
        case "SubmissionInProgress": return SubmissionInProgress;
      }

      throw new ArgumentOutOfRangeException("status");
    }
  }
}
