/*
 * Pairs a buffer with a range inside it, so callers can read just that slice, either as a string
 * or by copying its characters into an existing array.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Util;

namespace JetBrains.Text
{
  [StructLayout(LayoutKind.Auto)]
  public struct BufferRange
  {
    private readonly IBuffer myBuffer;
    private TextRange myRange;

    public BufferRange(IBuffer buffer, TextRange range)
    {
      myBuffer = buffer;
      myRange = range;
    }

    public void CopyTo(char[] destinationArray, int destinationIndex)
    {
      // Copies the range's Length characters, starting at its StartOffset, into destinationArray
      // at destinationIndex.
      myBuffer.CopyTo(myRange.StartOffset, destinationArray, destinationIndex, myRange.Length);
    }

    public string GetText()
    {
      return myBuffer.GetText(myRange);
    }

    public IBuffer Buffer
    {
      get { return myBuffer; }
    }

    public TextRange Range
    {
      get { return myRange; }
    }
  }
}
