/*
 * The type-name parser throws this exception when its input does not fit the grammar.
 */
using System;

namespace JetBrains.Metadata.Utils.TypeName
{
  public class InvalidTypeNameException : Exception
  {
    public InvalidTypeNameException(string message)
      : base(message)
    {
    }

    public InvalidTypeNameException(string message, Exception exInner)
      : base(message, exInner)
    {
    }
  }
}
