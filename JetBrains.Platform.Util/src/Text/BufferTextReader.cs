/*
 * Exposes an IBuffer as a forward-only TextReader with a single read position that Peek inspects
 * and the Read methods and ReadToEnd move forward; -1, a zero count or an empty string marks the
 * end.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Text
{
  public class BufferTextReader : System.IO.TextReader
  {
    private readonly IBuffer myBuffer;
    private int myPosition;

    public BufferTextReader([NotNull] IBuffer buffer)
    {
      myBuffer = buffer;
    }

    public override int Peek()
    {
      if (myPosition < myBuffer.Length)
        return myBuffer[myPosition];
      return -1;
    }

    public override int Read()
    {
      if (myPosition < myBuffer.Length)
        return myBuffer[myPosition++];
      return -1;
    }

    public override int Read(char[] buffer, int index, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException("buffer");
      if (index < 0)
        throw new ArgumentOutOfRangeException("index");
      if (count < 0)
        throw new ArgumentOutOfRangeException("count");
      if (buffer.Length - index < count)
        throw new ArgumentException();
      // Copies only what remains: with 3 characters left and count 10, 3 are copied and 3
      // returned; at the end this is 0, which tells the caller nothing is left.
      var num = Math.Min(myBuffer.Length - myPosition, count);
      myBuffer.CopyTo(myPosition, buffer, index, num);
      myPosition += num;
      return num;
    }

    public override string ReadToEnd()
    {
      if (myPosition < myBuffer.Length)
      {
        var text = myBuffer.GetText(new TextRange(myPosition, myBuffer.Length));
        myPosition = myBuffer.Length;
        return text;
      }
      return "";
    }
  }
}
