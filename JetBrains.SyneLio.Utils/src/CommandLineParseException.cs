using System;
using System.Runtime.Serialization;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// A command line or its settings could not be read.
  /// </summary>
  [Serializable]
  public class CommandLineParseException : Exception
  {
    public CommandLineParseException(string message) : base(message)
    {
    }

    public CommandLineParseException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected CommandLineParseException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }

  /// <summary>
  /// A parse error after which no other parser is to be tried.
  /// </summary>
  [Serializable]
  public class FatalCommandLineParseException : CommandLineParseException
  {
    public FatalCommandLineParseException(string message) : base(message)
    {
    }

    protected FatalCommandLineParseException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
