/*
 * Write side of a CyclicBuffer: bytes written to this stream go to the owning buffer's WriteCore,
 * which appends them at the buffer's end position. Reading, seeking, length and position all throw
 * NotSupportedException. Behavior is passed along on each write and decides whether a buffer
 * without room grows or throws.
 */
namespace JetBrains.DataStructures
{
    using System;
    using System.IO;
    using JetBrains.Annotations;

    public partial class CyclicBuffer
    {
        public class InputStream : Stream
        {
            private readonly CyclicBuffer _buffer;

            /// <summary>
            /// CyclicBuffer creates one of these in its constructor, so this stream shares the
            /// buffer's storage and positions with the matching OutputStream.
            /// </summary>
            internal InputStream([NotNull] CyclicBuffer buffer)
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }
                _buffer = buffer;
            }

            /// <summary>
            /// Defaults to WhenFullGrow, the zero value. It is read on each Write call, so changing
            /// it affects only later writes.
            /// </summary>
            public BehaviorFlags Behavior { get; set; }

            public override void Flush()
            {
                // no-op
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException("This is a write-only stream.");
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
                // The offset and count checks happen in WriteCore, so a bad range throws
                // ArgumentException or ArgumentOutOfRangeException from there.
                _buffer.WriteCore(buffer, offset, count, Behavior);
            }

            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return true; }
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
            /// WhenFullGrow is zero, so it is tested as the absence of the WhenFullThrow bit rather
            /// than as a bit of its own.
            /// </summary>
            [Flags]
            public enum BehaviorFlags
            {
                WhenFullGrow = 0x00,
                WhenFullThrow = 0x01,
            }
        }
    }
}
