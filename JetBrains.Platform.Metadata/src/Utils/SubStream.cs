using System;
using System.IO;

namespace JetBrains.Metadata.Utils
{
  /// <summary>
  /// Provides a view on a section of a parent <see cref="Stream"/> as another <see cref="Stream"/>
  /// </summary>
  public class SubStream : Stream
  {
    // The length is fixed at construction so that it will still
    // remain valid when disposed
    private readonly long myLength;
    private readonly Stream myParent;
    private long myPosition;

    /// <summary>
    /// Creates an instance of a <see cref="SubStream"/> over a parent <see cref="Stream"/>, referencing
    /// a specified subset of its data
    /// </summary>
    /// <param name="parent">Stream the block is to be a part of</param>
    /// <param name="length">Length in bytes of the section</param>
    public SubStream(Stream parent, long length)
    {
      // Length may be zero; such a stream reads nothing.
      if (parent == null)
        throw new ArgumentNullException("parent");
      if (length < 0)
        throw new ArgumentOutOfRangeException("length");

      myParent = parent;
      myLength = length;
    }

    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return false; } }
    public override bool CanSeek { get { return myParent.CanSeek; } }
    public override long Length { get { return myLength; } }
    public override long Position
    {
      get { return myPosition; }
      set
      {
        // Position equal to Length is allowed as the natural end of the stream; anything beyond
        // it is refused.
        if (value < 0 || value > myLength)
          throw new ArgumentOutOfRangeException("value", "Cannot seek outide of the stream");

        // Moves the parent by the delta only, which keeps this view's origin fixed at the parent's
        // starting position.
        myParent.Position += (value - myPosition);
        myPosition = value;
      }
    }

    protected override void Dispose(bool disposing)
    {
      // Disposing this view also closes the parent, so the parent must not be shared with other
      // users.
      if (disposing)
        myParent.Close();
      base.Dispose(disposing);
    }

    public override void Flush()
    {
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      switch (origin)
      {
        case SeekOrigin.Begin:
          Position = offset;
          break;
        case SeekOrigin.Current:
          Position += offset;
          break;
        case SeekOrigin.End:
          Position = Length + offset;
          break;
        default:
          throw new ArgumentException("Unknown origin", "origin");
      }
      return Position;
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override int ReadByte()
    {
      // Stops at the view's end even if the parent has more data.
      if (myPosition >= myLength)
        return -1; // Don't advance position

      int retval = myParent.ReadByte();
      if (retval >= 0)
        myPosition++;
      return retval;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      long bytesLeft = myLength - myPosition;

      if (bytesLeft <= 0)
        return 0;

      // Clamped so a read never goes past the view's end; the cast is safe because bytesLeft is
      // then below count, an int.
      if (count > bytesLeft)
        count = (int) bytesLeft;

      count = myParent.Read(buffer, offset, count);

      // The parent may return fewer bytes than asked; position advances only by what was actually
      // read.
      if (count > 0)
        myPosition += count;

      return count;
    }
  }
}
