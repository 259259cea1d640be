/*
 * A byte FIFO kept in a growable ring array. Bytes enter through the Input stream, whose writes go
 * to WriteCore, and leave through the Output stream, whose reads go to ReadCore; both nested
 * streams share this object's storage and positions. _start marks the next byte to read and _end
 * the next slot to write, and Count is their distance modulo the array length. When a write
 * doesn't fit, WriteCore calls Resize, which unrolls the stored bytes into a new array starting at
 * index 0.
 */
namespace JetBrains.DataStructures
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using JetBrains.Annotations;

    public partial class CyclicBuffer : ICollection<byte>
    {
        /// <summary>
        /// Ranges from 0 up to the array length itself. For example, after 256 bytes are written
        /// into an empty 256-byte array, _end is 256, which keeps Count at 256 instead of 0.
        /// </summary>
        private int _end;
        private readonly InputStream _input;
        private readonly OutputStream _output;
        private int _start;
        /// <summary>
        /// Starts at 256 bytes. Resize replaces the array rather than resizing it in place.
        /// </summary>
        private byte[] _storage = new byte[256];

        public CyclicBuffer()
        {
            _input = new InputStream(this);
            _output = new OutputStream(this);
        }

        public int Capacity
        {
            get { return _storage.Length; }
            // Setting a value below Count throws, and setting it equal to Count leaves the array
            // unchanged.
            set { Resize(value); }
        }

        [NotNull]
        public InputStream Input
        {
            get { return _input; }
        }

        public OutputStream Output
        {
            get { return _output; }
        }

        private int ReadCore(byte[] arTarget, int nTargetOffset, int nTargetCount, OutputStream.BehaviorFlags behavior, bool bAdvanceReadPosition)
        {
            if (arTarget == null)
            {
                throw new ArgumentNullException("arTarget");
            }
            if (arTarget.Rank != 1)
            {
                throw new ArgumentException("Array must be single-dimensional.", "arTarget");
            }
            if (nTargetOffset < 0 || nTargetOffset > arTarget.Length)
            {
                throw new ArgumentOutOfRangeException("nTargetOffset", nTargetOffset, string.Format("The offset {0} does not fall within the target array range [{1}-{2}].", nTargetOffset, 0, arTarget.Length));
            }
            if (nTargetOffset + nTargetCount > arTarget.Length)
            {
                throw new ArgumentOutOfRangeException("nTargetCount", nTargetCount, string.Format("The number of elements to copy {0} is too large for the target array length {1} and starting offset {2}.", nTargetCount, arTarget.Length, nTargetOffset));
            }
            // Checked before clamping. With WhenEmptyThrow, a request larger than Count fails
            // before anything is copied; otherwise the next line cuts the read down to Count.
            if (nTargetCount > Count && 0 != (behavior & OutputStream.BehaviorFlags.WhenEmptyThrow))
            {
                throw new InvalidOperationException(string.Format("Cannot read {0} bytes from the buffer because only {1} bytes are available.", nTargetCount, Count));
            }
            int nCountToRead = Math.Min(nTargetCount, Count);
            // Copies up to the array end first. For example, with length 256, _start 250 and 12
            // bytes stored, block A copies 6 bytes from 250..255 and block B copies the other 6
            // from 0..5.
            int nCountToReadAtOnceA = Math.Min(nCountToRead, _storage.Length - _start); // first block, from the start to the end of the storage
            Buffer.BlockCopy(_storage, _start, arTarget, nTargetOffset, nCountToReadAtOnceA);
            int nCountToReadAtOnceB = nCountToRead - nCountToReadAtOnceA; // second block, at the beginning of storage
            Buffer.BlockCopy(_storage, 0, arTarget, nTargetOffset + nCountToReadAtOnceA, nCountToReadAtOnceB);
            if (bAdvanceReadPosition)
            {
                // Continuing the example, ((250 + 12 - 1) % 256) + 1 = 6. The -1/+1 form yields
                // 1..length rather than 0. A zero-length read leaves _start unchanged, even at 0,
                // because in C# -1 % length is -1.
                _start = ((_start + nCountToRead - 1) % _storage.Length) + 1;
                // When a read ends exactly at the array end, _start becomes 0. If _end also sits
                // at the length, the buffer is now empty and _end must move to 0 too, or Count
                // would report the full length over stale bytes.
                if (_start == _storage.Length)
                {
                    _start = 0;

                    if (_end == _storage.Length)
                    {
                        _end = 0;
                    }
                }
            }

            return nCountToRead;
        }

        private void Resize(int nNewSize)
        {
            int nCount = Count;

            if (nNewSize < nCount)
            {
                throw new ArgumentOutOfRangeException("nNewSize", nNewSize, string.Format("The new size {0} must not be below the number of bytes currently contained in the storage {1}.", nNewSize, nCount));
            }

            if (nNewSize == nCount)
            {
                return;
            }

            byte[] newStorage = new byte[nNewSize];
            // Copies without advancing and unrolls the ring so the oldest byte lands at index 0.
            // WhenEmptyThrow cannot fire here because exactly Count bytes are requested.
            ReadCore(newStorage, 0, nCount, OutputStream.BehaviorFlags.WhenEmptyThrow, false);

            _storage = newStorage;
            _start = 0;
            _end = nCount;
        }

        private void WriteCore(byte[] arSource, int nSourceOffset, int nSourceCount, InputStream.BehaviorFlags behavior)
        {
            if (arSource == null)
            {
                throw new ArgumentNullException("arSource");
            }
            if (arSource.Rank != 1)
            {
                throw new ArgumentException("Array must be single-dimensional.", "arSource");
            }
            if (nSourceOffset < 0 || nSourceOffset > arSource.Length)
            {
                throw new ArgumentOutOfRangeException("nSourceOffset", nSourceOffset, string.Format("The offset {0} does not fall within the source array range [{1}-{2}].", nSourceOffset, 0, arSource.Length));
            }
            if (nSourceOffset + nSourceCount > arSource.Length)
            {
                throw new ArgumentOutOfRangeException("nSourceCount", nSourceCount, string.Format("The number of elements to copy {0} is too large for the source array length {1} and starting offset {2}.", nSourceCount, arSource.Length, nSourceOffset));
            }

            // Room is one short of the free space whenever _start is not 0, so that _end never
            // catches up with _start, which Count would read as empty. With _start at 0, _end may
            // reach the array length instead. For example, length 256, _start 10 and _end 250 give
            // Count 240 and room 15.
            int nRoom = _storage.Length - Count - (_start != 0 ? 1 : 0);
            if (nSourceCount > nRoom)
            {
                if ((behavior & InputStream.BehaviorFlags.WhenFullThrow) != 0)
                {
                    throw new InvalidOperationException(string.Format("Cannot write {0} bytes to the buffer because only the room for {1} bytes is available.", nSourceCount, nRoom));
                }
                // Doubles the array, or grows it to exactly Count + nSourceCount if that is
                // larger. Resize resets _start to 0, so all the free space becomes room.
                Resize(Math.Max(_storage.Length * 2, Count + nSourceCount));
            }

            // With the example above, a 12-byte write puts 6 bytes at 250..255 and 6 at 0..5, and
            // _end becomes ((250 + 12 - 1) % 256) + 1 = 6.
            int nCountToWriteAtOnceA = Math.Min(nSourceCount, _storage.Length - _end); // first block, from the end to the last byte of the storage
            Buffer.BlockCopy(arSource, nSourceOffset, _storage, _end, nCountToWriteAtOnceA);
            int nCountToWriteAtOnceB = nSourceCount - nCountToWriteAtOnceA; // second block, the remainder at the beginning of storage
            Buffer.BlockCopy(arSource, nSourceOffset + nCountToWriteAtOnceA, _storage, 0, nCountToWriteAtOnceB);
            _end = ((_end + nSourceCount - 1) % _storage.Length) + 1;
        }

        public void Add(byte item)
        {
            throw new NotSupportedException("Use Input.");
        }

        public void Clear()
        {
            // Only the positions are reset; the old bytes stay in the array and the capacity is
            // kept.
            _start = _end = 0;
        }

        public bool Contains(byte item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo([NotNull] byte[] array, int arrayIndex)
        {
            // Copies all stored bytes, oldest first, without consuming them. ReadCore's range
            // checks make this throw when the array lacks Count slots after arrayIndex.
            ReadCore(array, arrayIndex, Count, OutputStream.BehaviorFlags.WhenEmptyReadLess, false);
        }

        public IEnumerator<byte> GetEnumerator()
        {
            // The iterator body first runs on MoveNext, so the array and positions are captured at
            // that moment. Later reads do not change what is yielded, but writes that don't resize
            // still write into the captured array.
            var storage = _storage;
            int start = _start;
            int end = _end;

            int minB = 0, maxB = 0;
            // Segment A runs from start to end, or to the array end if the data wraps. Segment B,
            // used only when end < start, runs from 0 to end. For example, start 250 and end 6
            // yield 250..255 and then 0..5.
            int minA = start, maxA = (start <= end) ? end : storage.Length;
            if (end < start)
            {
                minB = 0;
                maxB = end;
            }
            if (minA != maxA)
            {
                for (int i = minA; i < maxA; ++i)
                    yield return storage[i];
            }
            if (minB != maxB)
            {
                for (int i = minB; i < maxB; ++i)
                    yield return storage[i];
            }
        }

        public bool Remove(byte item)
        {
            throw new NotSupportedException("Use Output.");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count
        {
            get
            {
                // For example, _start 250 and _end 6 in a 256-byte array give -244 + 256 = 12;
                // equal positions give 0.
                int nDifference = _end - _start;
                return nDifference >= 0 ? nDifference : nDifference + _storage.Length;
            }
        }

        public bool IsReadOnly
        {
            // Reported as read-only because Add and Remove throw and point callers to Input and
            // Output.
            get { return true; }
        }
    }
}
