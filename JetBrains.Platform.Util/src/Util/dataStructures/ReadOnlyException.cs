/*
 * Defines an exception for writes to read-only items. Every constructor except the serialization
 * one sets the same fixed HResult, and the parameterless one supplies a default message.
 */
using System;
using System.Runtime.Serialization;

namespace JetBrains.Util.DataStructures
{
  public class ReadOnlyException : Exception {
    public ReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    public ReadOnlyException(string message, Exception innerException) : base(message, innerException) {
      HResult = unchecked((int) 0x80131927);
    }

    public ReadOnlyException(string message) : base(message) {
      HResult = unchecked((int)0x80131927);
    }

    public ReadOnlyException() : base("Item is read-only.") {
      HResult = unchecked((int)0x80131927);
    }
  }
}
