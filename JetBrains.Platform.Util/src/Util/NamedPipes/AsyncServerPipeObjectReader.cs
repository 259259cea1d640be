/*
 * Turns each complete message on a server named pipe into an object and raises it on
 * ObjectReceived. The nested AsyncServerPipeMessageReader supplies one stream per message, and
 * those streams pass through the deserializer into ObjectReceived for as long as the lifetime
 * lasts. BeginReadMessage only forwards to the nested reader.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;

using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util.NamedPipes
{
  public sealed class AsyncServerPipeObjectReader<TObject>
  {
    private readonly NamedPipeServerStream myPipe;

    [NotNull]
    private readonly AsyncServerPipeMessageReader myNestedReader;

    public readonly ISignal<TObject> ObjectReceived;

    /// <summary>
    /// By default, BinaryFormatter deserializes the stream and the result is cast to TObject; a
    /// message holding another type throws InvalidCastException.
    /// </summary>
    public AsyncServerPipeObjectReader(Lifetime lifetime, [NotNull] NamedPipeServerStream pipe)
      : this(lifetime, pipe, stream => (TObject) new BinaryFormatter().Deserialize(stream))
    {
    }

    public AsyncServerPipeObjectReader(
      Lifetime lifetime, [NotNull] NamedPipeServerStream pipe, [NotNull] Func<Stream, TObject> FDeserializeObject)
    {
      if (pipe == null) throw new ArgumentNullException("pipe");
      if (FDeserializeObject == null) throw new ArgumentNullException("FDeserializeObject");
      myPipe = pipe;
      ObjectReceived = new Signal<TObject>(lifetime, "ObjectReceived");
      myNestedReader = new AsyncServerPipeMessageReader(lifetime, myPipe);
      // The deserializer runs once per received message stream, and its result is what
      // ObjectReceived fires.
      myNestedReader.MessageReceived.FlowInto(lifetime, ObjectReceived, FDeserializeObject);
    }

    public void BeginReadMessage()
    {
      myNestedReader.BeginReadMessage();
    }
  }
}
