using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.Utils;

namespace JetBrains.BuildServer.CommonLoggers.Util
{
  /// <summary>
  /// A text message writer that can be handed to another application domain: it goes by
  /// reference, so messages written there are written by the wrapped writer here.
  /// </summary>
  [Serializable]
  public class SerializableTextMessage : EternalMarshalByRef, ITextMessage
  {
    private readonly ITextMessage myMessage;

    public SerializableTextMessage(ITextMessage message)
    {
      myMessage = message;
    }

    public void Message(DateTime time, string text, Status status)
    {
      myMessage.Message(time, text, status);
    }

    public void ErrorMessage(DateTime time, string text, string details)
    {
      myMessage.ErrorMessage(time, text, details);
    }

    public void ProgressMessage(DateTime time, string text, Status status)
    {
      myMessage.ProgressMessage(time, text, status);
    }
  }
}
