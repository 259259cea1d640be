/*
 * A serializable pair of an exception's short message and its full text, both required to be
 * non-null by the constructor; ToString yields only the short message.
 */
using System;

using JetBrains.Annotations;

namespace JetBrains.Util
{
  [Serializable]
  public class ExceptionText
  {
    [NotNull]
    public readonly string FullText;
    [NotNull]
    public readonly string Message;

    public ExceptionText([NotNull] string message, [NotNull] string fullText)
    {
      if (message == null) throw new ArgumentNullException("message");
      if (fullText == null) throw new ArgumentNullException("fullText");
      Message = message;
      FullText = fullText;
    }

    public override string ToString()
    {
      return Message;
    }
  }
}
