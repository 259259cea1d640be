/*
 * Signals an attempt to change a read-only collection. Because it derives from
 * NotSupportedException, existing handlers for that type catch it too, and the parameterless form
 * supplies a default message.
 */
using System;
using System.Runtime.Serialization;

namespace JetBrains.Util.DataStructures {
  public class CollectionReadOnlyException : NotSupportedException {
    public CollectionReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context) {
    }

    public CollectionReadOnlyException(string message, Exception innerException) : base(message, innerException) {
    }

    public CollectionReadOnlyException(string message) : base(message) {
    }

    public CollectionReadOnlyException() : base("Collection is read-only") {
    }
  }
}
