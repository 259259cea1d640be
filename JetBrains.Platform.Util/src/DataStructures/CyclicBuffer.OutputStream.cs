/*
 * Read side of a CyclicBuffer: Read copies bytes from the owning buffer's start position through
 * ReadCore and advances that position, so the bytes it returns are consumed. Writing, seeking,
 * length and position throw NotSupportedException. Behavior is passed along on each read and
 * decides whether asking for more bytes than are stored returns fewer or throws.
 */
namespace JetBrains.DataStructures
{
    using System;
    using System.IO;
    using JetBrains.Annotations;

    public partial class CyclicBuffer
    {
        public class OutputStream : Stream
        {
            private readonly CyclicBuffer _buffer;

            internal OutputStream([NotNull] CyclicBuffer buffer)
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }
                _buffer = buffer;
            }

            /// <summary>
            /// Defaults to WhenEmptyReadLess, the zero value, which keeps the usual Stream contract
            /// of returning fewer bytes than requested.
            /// </summary>
            public BehaviorFlags Behavior { get; set; }

            public override void Flush()
            {
                // no-op
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Passing true advances the buffer's read position. With WhenEmptyReadLess the
                // result is min(count, Count), so a request for 100 bytes with 30 stored returns
                // 30, and 0 means nothing is stored.
                return _buffer.ReadCore(buffer, offset, count, Behavior, true);
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException("This is a sequential stream.");
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException("This is a sequential stream.");
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException("This is a read-only stream.");
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException("This is a sequential stream."); }
            }

            public override long Position
            {
                get { throw new NotSupportedException("This is a sequential stream."); }
                set { throw new NotSupportedException("This is a sequential stream."); }
            }

            /// <summary>
            /// WhenEmptyReadLess is zero, so ReadCore tests only for the WhenEmptyThrow bit.
            /// </summary>
            [Flags]
            public enum BehaviorFlags
            {
                WhenEmptyReadLess = 0x00,
                WhenEmptyThrow = 0x01,
            }
        }
    }
}
