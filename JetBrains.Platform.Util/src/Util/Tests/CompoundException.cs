/*
 * Collects several exceptions into one, keeping them in a mutable list from which Message,
 * ToString and StackTrace are built on each read. Serialization writes the count, the rendered
 * messages and the exception array. The protected constructor restores only the array and treats a
 * null or mistyped value as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using JetBrains.Annotations;

namespace JetBrains.Util.Tests
{
  public class CompoundException : ApplicationException
  {
    [NotNull]
    private readonly List<Exception> myExceptions = new List<Exception>();

    /// <summary>
    /// The text passed to base is hidden by the Message override, which reflects the current list
    /// instead.
    /// </summary>
    public CompoundException()
      : base("There were exceptions.")
    {
    }

    public CompoundException(params Exception[] exceptions)
      : base("There were exceptions.")
    {
      Exceptions.AddRange(exceptions);
    }

    protected CompoundException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // The "as" cast with "??" turns a value of another type, or null, into an empty list rather
      // than an exception.
      Exceptions.AddRange((info.GetValue("Exceptions", typeof (Exception[])) as Exception[]) ?? EmptyArray<Exception>.Instance);
    }

    [NotNull]
    public List<Exception> Exceptions
    {
      get { return myExceptions; }
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
      info.AddValue("ExceptionsCount", Exceptions.Count);
      // ExceptionsCount and Messages are written for consumers of the serialized data; the
      // deserializing constructor reads back only Exceptions.
      info.AddValue("Messages", Exceptions.Select(ex => ExceptionRenderer.RenderException(ex).Message).ToArray());
      // NOTE: All the exceptions in this compound exception serialized to array must be marked [Serializable].
      // Otherwise you will get SerializationException, but CompoundException itself would still be constructed.
      info.AddValue("Exceptions", Exceptions.ToArray());
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      sb.AppendLine(Message);
      sb.AppendLine(Separator);
      // Inner exceptions are numbered from 1 out of the total, and a separator line follows each
      // one.
      for (int index = 0; index < Exceptions.Count; index++)
      {
        sb.AppendFormat("Exception #{0} of {1}:", index + 1, Exceptions.Count);
        sb.AppendLine();
        sb.AppendLine(Exceptions[index].ToString());
        sb.AppendLine(Separator);
      }

      return sb.ToString();
    }

    [NotNull]
    public override string Message
    {
      get
      {
        if (Exceptions.Count == 0)
          return "There were no exceptions.";
        // A single exception gets one line with its type name and rendered message, without
        // numbering.
        if (Exceptions.Count == 1)
          return string.Format("An exception was thrown. [{0}] {1}", Exceptions[0].GetType().Name, ExceptionRenderer.RenderException(Exceptions[0]).Message);

        var result = new StringBuilder();
        result.AppendFormat("{0} exceptions were thrown.", Exceptions.Count);

        // The pad width is the digit count of the total. For 12 exceptions, Log10 is about 1.08,
        // floor gives 1, plus 1 gives 2, so entries print as #01 to #12.
        var format = string.Format("D{0}", (int)(Math.Floor(Math.Log(Exceptions.Count, 10)) + 1));

        for (int i = 0; i < Exceptions.Count; i++)
        {
          result.AppendLine();
          result.AppendFormat("#{0}: [{1}] {2}", (i + 1).ToString(format), Exceptions[i].GetType().Name, ExceptionRenderer.RenderException(Exceptions[i]).Message);
        }

        return result.ToString();
      }
    }

    public override string StackTrace
    {
      get
      {
        // An empty list yields a fixed placeholder. Otherwise the stack trace is the full ToString
        // dump, including every inner exception.
        if (Exceptions.Count == 0)
          return "/dev/null()";

        return ToString();
      }
    }

    /// <summary>
    /// A line of 78 underscores, used after the header and after each inner exception in ToString.
    /// </summary>
    private static readonly string Separator = new string('_', 78);
  }
}
