/*
 * Bundles several exceptions into one and keeps them in a list copied from the constructor
 * arguments. Whenever the message is built or the object is serialized, duplicates are dropped
 * through default equality, which for exceptions is reference identity unless a type overrides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class CompoundException : ApplicationException
  {
    public CompoundException()
      : this(EmptyArray<Exception>.Instance)
    {}

    public CompoundException(params Exception[] exceptions)
      : base("There were exceptions.")
    {
      Exceptions = new List<Exception>(exceptions);
    }

    protected CompoundException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // Restores the list from the Exceptions entry that GetObjectData writes; if that entry is
      // not an Exception array, the list starts empty.
      Exceptions = new List<Exception>(info.GetValue("Exceptions", typeof(Exception[])) as Exception[] ?? EmptyArray<Exception>.Instance);
    }

    public IList<Exception> Exceptions { get; private set; }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      var distinctExceptions = GetDistinctExceptions();
      info.AddValue("ExceptionsCount", distinctExceptions.Count);
      info.AddValue("Messages", distinctExceptions.Select(ex => ExceptionRenderer.RenderException(ex).Message).ToArray());
      info.AddValue("Exceptions", distinctExceptions.ToArray());

      base.GetObjectData(info, context);
    }

    public override string ToString()
    {
      return ExceptionRenderer.RenderException(this).FullText;
    }

    [NotNull]
    protected IList<Exception> GetDistinctExceptions()
    {
      return Exceptions.Distinct().ToList();
    }

    /// <summary>
    /// Example: the same exception object added twice gives its own message, while two different
    /// ones give "There were 2 exceptions.".
    /// </summary>
    public override string Message
    {
      get
      {
        var distinctExceptions = GetDistinctExceptions();
        switch (distinctExceptions.Count)
        {
          case 0:
            return "There were no exceptions.";
          case 1:
            return distinctExceptions[0].Message;
          default:
            return string.Format("There were {0} exceptions.", distinctExceptions.Count);
        }
      }
    }
  }
}
