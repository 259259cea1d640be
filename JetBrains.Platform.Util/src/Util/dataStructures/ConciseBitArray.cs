/*
 * Stores a set of integer indexes as a compressed bitmap in an unmanaged block of 32-bit words.
 * Each word is either a literal holding 31 bits, or a fill standing for a run of 31-bit chunks
 * that share one value, except for at most one flipped bit in the run's first chunk. The sequence
 * ends at the first zero word. Get, Set and GetAndSet walk from the head, subtracting each word's
 * span from the index until it lands inside one. Writing into a fill splits it through
 * ReplaceByLiteral, which shifts later words right, lets EnsureCapacity grow the block and, past
 * CompactifyThreshold inserted words, calls Compactify to fold uniform runs back into fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace JetBrains.Util.dataStructures
{
  /// <summary>
  /// The shift helpers move the terminator forward onto the words after it, so they rely on the
  /// words past the terminator being zero, as Realloc and Compactify leave them.
  /// </summary>
  public class ConciseBitArray : SafeDisposable, ICollection<int>
  {
    
    public const int DefaultCapacity = 512;
    public const int DefaultCompactifyThreshold = 16;
    private const int BytesInChunk = sizeof(int);
    private const int BitsInChunk = BytesInChunk*8;
    /// <summary>
    /// Each chunk carries 31 data bits because the top bit of every word is taken by the
    /// literal/fill flag.
    /// </summary>
    private const int BitsInCompressedChunk = BitsInChunk - 1;
    private const int FillBit = BitsInCompressedChunk;
    private const int EmptyChunkMarkerMask = 0;
    private const int BitsForPollution = 5;
    /// <summary>
    /// Word layout: bit 31 set marks a literal whose bits 0 to 30 are the data. Bit 31 clear marks
    /// a fill whose bit 30 is the fill value, bits 25 to 29 the pollution index and bits 0 to 24
    /// the number of 31-bit chunks it covers.
    /// </summary>
    private const int CompressBitMask = 1 << (BitsInChunk - 1);                                            // 10000...000
    private const int FillBitMask = (1 << (BitsInChunk - 2));                                              // 01* ...
    private const int ChunksNumberMask = (1 << (BitsInChunk - BitsForPollution - 2)) - 1;                  // *0000..00011...
    /// <summary>
    /// A pollution field of 31 (all ones) means no bit is flipped; a value p from 0 to 30 means bit
    /// p of the fill's first chunk holds the opposite of the fill value.
    /// </summary>
    private const int PollutionMask = ((1 << BitsForPollution) - 1) << (BitsInChunk - BitsForPollution - 2); // *11110...00 
    private const int PollutionShift = BitsInChunk - BitsForPollution - 2;                                 // 0 0001 00000
    private const int FillBitShift = BitsInChunk - 2;
    /// <summary>
    /// Get, Set and GetAndSet throw for indexes from this bound up and never look for the
    /// terminator while walking, so the chunks must cover every lower index; the fill written by
    /// CreateEmpty covers 31 × (2^25 − 1) bits.
    /// </summary>
    private const int MaxSize = 1 << 25; // 2^25
    private int myArrayCapacity;
    /// <summary>
    /// Unmanaged block from Marshal.AllocHGlobal holding myArrayCapacity words; Realloc replaces it
    /// and DisposeUnmanagedResources frees it.
    /// </summary>
    private unsafe int* myArray;
    /// <summary>
    /// Counts words inserted by ShiftChunksRight (one) and ShiftChunksRight2 (two); Compactify
    /// resets it, and so does every Realloc after the first, because freeing the old block goes
    /// through DisposeUnmanagedResources.
    /// </summary>
    [NonSerialized]
    private int myNumberOfChunksAddedSinceLastCompactify;

    /// <summary>
    /// ReplaceByLiteral calls Compactify once more than this many words were inserted since the
    /// last compaction; zero or less turns that off.
    /// </summary>
    public int CompactifyThreshold { get; set; }
    public int Capacity { get { return myArrayCapacity; } }
    /// <summary>
    /// A pointer read here stays valid only until the next Realloc, on growth or a
    /// capacity-reducing Compactify, which frees the old block.
    /// </summary>
    public unsafe int* Ptr { get { return myArray; } }

    /// <summary>
    /// The third word is a spare, so with the minimal capacity the word EnsureCapacity checks
    /// (capacity − 2) is the terminator.
    /// </summary>
    private ConciseBitArray(int initialCapacity)
    {
      CompactifyThreshold = DefaultCompactifyThreshold;
      if (initialCapacity < 3) // empty array = 1 fill chunk + 1 empty chunk
        initialCapacity = 3;
      Realloc(initialCapacity);
    }

    /// <summary>
    /// The single fill covers 2^25 − 1 zero chunks with no flipped bit; Realloc has zeroed the next
    /// word, which serves as the terminator.
    /// </summary>
    public static unsafe ConciseBitArray CreateEmpty(int initialCapacity = DefaultCapacity)
    {
      ConciseBitArray conciseBitArray = new ConciseBitArray(initialCapacity);
      *conciseBitArray.myArray = ProduceFillWord(ChunksNumberMask, Bit.Zero);
      return conciseBitArray;
    }

    /// <summary>
    /// Words are copied as they are, so the source must already hold a chunk sequence ending in a
    /// zero word within capacity entries; EnsureCapacity then grows the copy if the word before the
    /// last is in use.
    /// </summary>
    public static unsafe ConciseBitArray CreateFromExisting(int capacity, int* array)
    {
      ConciseBitArray conciseBitArray = new ConciseBitArray(capacity);
      for (int i = 0; i < capacity; i++)
        conciseBitArray.myArray[i] = array[i];
      conciseBitArray.EnsureCapacity();
      return conciseBitArray;
    }

    /// <summary>
    /// Setting bit 31 marks the word as a literal; bits 0 to 30 of word are the data.
    /// </summary>
    private static int ProduceLiteralWord(int word)
    {
      return CompressBitMask | word;
    }

    /// <summary>
    /// Example: 2 chunks of ones with bit 3 flipped gives 2 | 1 &lt;&lt; 30 | 3 &lt;&lt; 25;
    /// leaving pollution at its default records no flipped bit.
    /// </summary>
    private static int ProduceFillWord(int numOfChunks, Bit fill, int pollution = PollutionMask)
    {
      return numOfChunks | ((int)fill << FillBitShift) | pollution;
    }

    /// <summary>
    /// Computes x × 31 as x × 32 − x, e.g. 3 gives 96 − 3 = 93.
    /// </summary>
    private static int MultiplyToBitsInCompressedChunk(int x)
    {
      return (x << BitsForPollution) - x;
    }

    /// <summary>
    /// Example: with a literal followed by a fill of ones, i = 40 passes the literal (40 − 31 = 9)
    /// and lands in the fill's first chunk, so the result is the fill value unless 9 is the flipped
    /// position.
    /// </summary>
    public unsafe bool Get(int i)
    {
      if (i >= MaxSize)
        throw new ArgumentException("index " + i + " is more than size " + MaxSize);
      int* ptr = myArray;
      while (true)
      {
        int rootChunk = *ptr;
        if (0 != (rootChunk & CompressBitMask))
        {
          // compress-bit == 1, this chunk is literal 
          if (i < BitsInCompressedChunk)
            return ((rootChunk >> i) & 0x1) != 0;
          i -= BitsInCompressedChunk;
        }
        else
        {
          // compress-bit == 0, this chunk is fill 
          int numOfChunks = (rootChunk & ChunksNumberMask);
          int cardinality = MultiplyToBitsInCompressedChunk(numOfChunks);
          if (i < cardinality)
          {
            if (i < BitsInCompressedChunk)
            {
              // Shifting i into the pollution field and XOR-ing gives zero only when i is the
              // flipped bit, and then the result is the inverse of the fill value.
              int shift = (i << PollutionShift) ^ (rootChunk & PollutionMask);
              return (shift == 0) != ((rootChunk & FillBitMask) != 0);
            }
            return (rootChunk & FillBitMask) != 0;
          }
          i -= cardinality;
        }
        ptr++;
      }
    }

    public bool GetAndSet(int i)
    {
      return GetAndSet(i, Bit.One);
    }

    public bool GetAndUnset(int i)
    {
      return GetAndSet(i, Bit.Zero);
    }

    public void Set(int i)
    {
      Set(i, Bit.One);
    }

    public void Unset(int i)
    {
      Set(i, Bit.Zero);
    }


    /// <summary>
    /// Walks like Get; a literal is edited in place, while a fill only changes its pollution field
    /// when its first chunk can absorb the change, and is otherwise split by ReplaceByLiteral.
    /// </summary>
    public unsafe void Set(int i, Bit bit)
    {
      // -1 when bit casts to 0 and 0 when it casts to 1. With a mask of 0 the literal update ORs
      // in bit i; with -1 the double XOR clears bit i instead, and bit 31 stays set either way.
      int iBitInverseMask = (byte)bit - 1;
      if (i >= MaxSize)
        throw new ArgumentException("index " + i + " is more than size " + MaxSize);
      int* ptr = myArray;
      while (true)
      {
        int rootChunk = *ptr;
        if (0 != (rootChunk & CompressBitMask))
        {
          // compress-bit == 1, this chunk is literal 
          if (i < BitsInCompressedChunk)
          {   // bit is set <=> 1. <1,0> -> (01),(00); <1,1> -> 
            *ptr = (iBitInverseMask ^ (iBitInverseMask ^ *ptr | 1 << i));
            return;
          }
          i -= BitsInCompressedChunk;
        }
        else
        {
          // compress-bit == 0, this chunk is fill 
          int numOfChunks = (rootChunk & ChunksNumberMask);
          int cardinality = MultiplyToBitsInCompressedChunk(numOfChunks);
          if (i < cardinality)
          {
            // True when the fill already holds the requested value, so no position but a flipped
            // one needs a change.
            bool eqRootFillBit = (rootChunk & FillBitMask) == ((int)bit << FillBitShift);
            if (i < BitsInCompressedChunk)
            {
              // i is the flipped bit: if the request equals the fill value, setting the pollution
              // field to all ones removes the flip; otherwise the bit already holds the requested
              // value.
              if (((i << PollutionShift) ^ (rootChunk & PollutionMask)) == 0)
              {
                if (eqRootFillBit)
                  *ptr = *ptr | PollutionMask;
              }
              else
              {
                if (!eqRootFillBit)
                {
                  // With no flip yet, recording i as the flipped bit suffices; with bit p already
                  // flipped, the first chunk becomes a literal holding both p and i, e.g. ones at
                  // 3 and 7 in a zero fill.
                  if ((rootChunk & PollutionMask) == PollutionMask)
                    *ptr = *ptr ^ PollutionMask | i << PollutionShift;
                  else
                    ReplaceByLiteral(ptr, numOfChunks, iBitInverseMask ^ (1 << ((rootChunk & PollutionMask) >> PollutionShift) | 1 << i), 0);
                }
              }
              return;
            }
            // Past the first chunk a differing bit splits the fill: chunk i / 31 becomes a literal
            // with bit i % 31 flipped, e.g. i = 70 gives chunk 2, bit 8.
            if (!eqRootFillBit)
              ReplaceByLiteral(ptr, numOfChunks, iBitInverseMask ^ 1 << (i % BitsInCompressedChunk), i / BitsInCompressedChunk);
            return;
          }
          i -= cardinality;
        }
        ptr++;
      }
    }

    /// <summary>
    /// Same walk and edits as Set, but returns the bit's value before the change, derived from the
    /// fill value and pollution rather than re-read.
    /// </summary>
    public unsafe bool GetAndSet(int i, Bit bit)
    {
      int iBitInverseMask = (byte)bit - 1;
      if (i >= MaxSize)
        throw new ArgumentException("index " + i + " is more than size " + MaxSize);
      int* ptr = myArray;
      while (true)
      {
        int rootChunk = *ptr;
        if (0 != (rootChunk & CompressBitMask))
        {
          // compress-bit == 1, this chunk is literal
          if (i < BitsInCompressedChunk)
          {
            bool oldBit = ((rootChunk >> i) & 0x1) != 0;
            // bit is set <=> 1. <1,0> -> (01),(00); <1,1> -> 
            *ptr = (iBitInverseMask ^ (iBitInverseMask ^ *ptr | 1 << i));
            return oldBit;
          }
          i -= BitsInCompressedChunk;
        }
        else
        {
          // compress-bit == 0, this chunk is fill 
          int numOfChunks = (rootChunk & ChunksNumberMask);
          int cardinality = MultiplyToBitsInCompressedChunk(numOfChunks);
          if (i < cardinality)
          {
            bool eqRootFillBit = (rootChunk & FillBitMask) == ((int)bit << FillBitShift);
            if (i < BitsInCompressedChunk)
            {
              if (((i << PollutionShift) ^ (rootChunk & PollutionMask)) == 0)
              {
                if (eqRootFillBit)
                {
                  *ptr = *ptr | PollutionMask;
                  // The flip is removed, so the old value was the opposite of the requested one.
                  return bit == Bit.Zero;
                }
                return bit == Bit.One;
              }
              if (eqRootFillBit)
                return bit == Bit.One;
              if ((rootChunk & PollutionMask) == PollutionMask)
                *ptr = *ptr ^ PollutionMask | i << PollutionShift;
              else
                ReplaceByLiteral(ptr, numOfChunks, iBitInverseMask ^ (1 << ((rootChunk & PollutionMask) >> PollutionShift) | 1 << i), 0);
              // The fill value differed from the request, so the old bit was the opposite of bit.
              return bit == Bit.Zero;
            }
            if (eqRootFillBit)
              return bit == Bit.One;
            ReplaceByLiteral(ptr, numOfChunks, iBitInverseMask ^ 1 << (i % BitsInCompressedChunk), i / BitsInCompressedChunk);
            return bit == Bit.Zero;
          }
          i -= cardinality;
        }
        ptr++;
      }
    }

    /// <summary>
    /// Replaces chunk chunkNumber of the fill at ptr by a literal, leaving a fill of the earlier
    /// chunks with the original pollution, the literal, and an unflipped fill of the later chunks,
    /// omitting any part that would be empty.
    /// </summary>
    private unsafe void ReplaceByLiteral(int* ptr, int compressedChunksInThisFillChunk, int literal, int chunkNumber)
    {
      // Chunks of the original fill after the replaced one; e.g. 5 chunks with chunkNumber 2
      // leaves 2.
      int compressedChunksInNextFillChunk = compressedChunksInThisFillChunk - chunkNumber - 1;
      // The literal takes over the first chunk, so it must already carry any flipped bit; the
      // shifted copy of the fill loses one chunk and its pollution.
      if (chunkNumber == 0)
      {
        if (compressedChunksInNextFillChunk != 0)
        {
          *ptr = *ptr - 1 | PollutionMask;
          ShiftChunksRight(ptr);
        }
        *ptr = ProduceLiteralWord(literal);
      }
      else
      {
        // For 5 chunks and chunkNumber 2 the result is fill(2, original pollution), literal,
        // fill(2, no flip); subtracting chunkNumber + 1 from the whole word only changes the count
        // bits because the count is larger.
        if (compressedChunksInNextFillChunk != 0)
        {
          ShiftChunksRight2(ptr);
          ptr[2] = *ptr - chunkNumber - 1 | PollutionMask;
        }
        else
          ShiftChunksRight(ptr);
        ptr[1] = ProduceLiteralWord(literal);
        *ptr = *ptr & ~ChunksNumberMask | chunkNumber;
      }
      // EnsureCapacity runs before Compactify, so the terminator is back in place before the walk.
      EnsureCapacity();
      if (CompactifyThreshold > 0 && myNumberOfChunksAddedSinceLastCompactify > CompactifyThreshold)
        Compactify();
    }

    /// <summary>
    /// Moves each word from ptr up to the terminator one place right, writing the last over the
    /// terminator; the zero word after it becomes the new terminator, and ptr[0] keeps its value,
    /// so ptr[0] and ptr[1] end up equal.
    /// </summary>
    private unsafe void ShiftChunksRight(int* ptr)
    {
      int prev = *ptr;
      while (*++ptr != 0)
      {
        int tmp = *ptr;
        *ptr = prev;
        prev = tmp;
      }
      *ptr = prev;
      myNumberOfChunksAddedSinceLastCompactify++;
    }

    /// <summary>
    /// Moves words from ptr two places right, stopping before copying the terminator, so the word
    /// two places past the old terminator must already be zero; ptr[0] and ptr[1] keep their values
    /// for the caller to overwrite.
    /// </summary>
    private unsafe void ShiftChunksRight2(int* ptr)
    {
      int prev = *ptr;
      int tmp = *++ptr;
      while (prev != 0)
      {
        int curr = *++ptr;
        *ptr = prev;
        prev = tmp;
        tmp = curr;
      }
      myNumberOfChunksAddedSinceLastCompactify += 2;
    }

    /// <summary>
    /// Grows to twice the capacity plus one when the word before the last is in use; after a shift
    /// has pushed data there, Realloc's zero fill supplies the terminator and spare words.
    /// </summary>
    private unsafe void EnsureCapacity()
    {
      if (myArray[myArrayCapacity - 2] != 0)
        Realloc(myArrayCapacity * 2 + 1);
    }

    /// <summary>
    /// Rewrites the sequence in place, the write index never passing the read pointer: each fill,
    /// or literal that converts to one, starts a fill absorbing following unflipped fills and
    /// uniform literals of the same value, while other literals are copied; returns the resulting
    /// word count.
    /// </summary>
    public unsafe int Compactify(bool reduceCapacity = false)
    {
      int newSetPtr = 0, newCapacity, pollution, fillBit;
      for (int* ptr = myArray; *ptr != 0; newSetPtr++)
      {
        int chunk = *ptr;
        if ((chunk & CompressBitMask) == 0)
        {
          newCapacity = (chunk & (ChunksNumberMask));
          pollution = chunk & (PollutionMask);
          fillBit = (chunk & (FillBitMask)) == 0 ? (byte)0 : (byte)1;
        }
        else
        {
          newCapacity = 1;
          // chunk | (chunk + 1) sets chunk's lowest zero bit, so this is zero only for a literal
          // with at most one zero bit; it becomes a one-chunk fill of ones flipped at that zero,
          // e.g. ones except bit 4 give ~chunk = 16 and pollution 4.
          if ((~chunk & ~(chunk + 1)) == 0)
          {
            pollution = chunk == -1 ? PollutionMask : BitHacks.Log2(~chunk) << PollutionShift;
            fillBit = (byte)Bit.One;
          }
          else if ((chunk & (chunk - 1)) == 0)
          {
            pollution = chunk == CompressBitMask ? PollutionMask : BitHacks.Log2(chunk & (int.MaxValue)) << PollutionShift;
            fillBit = (byte)Bit.Zero;
          }
          else
          {
            // A literal that fits no fill is copied to the write position and the walk moves on.
            myArray[newSetPtr] = *ptr++;
            continue;
          }
        }

        // Only words adding whole chunks of the same value without a flip can be absorbed, since
        // the merged fill keeps a single flipped position in its first chunk.
        if (fillBit == (byte)Bit.One)
        {
          for (ptr++; *ptr != 0; ptr++)
          {
            if (*ptr == -1)
              newCapacity++;
            else if ((*ptr & ~ChunksNumberMask) == (FillBitMask | PollutionMask))
              newCapacity += *ptr & ChunksNumberMask;
            else
              break;
          }
        }
        else
        {
          for (ptr++; *ptr != 0; ptr++)
          {
            if (*ptr == CompressBitMask)
              newCapacity++;
            else if ((*ptr & ~ChunksNumberMask) == PollutionMask)
              newCapacity += *ptr & ChunksNumberMask;
            else
              break;
          }
        }

        myArray[newSetPtr] = ProduceFillWord(newCapacity, (Bit)fillBit, pollution);
      }
      // Zeroes the old tail so the word after the last written one is the terminator and later
      // shifts find zeros.
      for (int i = newSetPtr; i < myArrayCapacity; i++)
        myArray[i] = 0;
      if (reduceCapacity)
      {
        // Keeps the terminator plus one spare zero word, the minimum EnsureCapacity expects.
        int newCap = newSetPtr + 2;
        Realloc(newCap);
      }
      myNumberOfChunksAddedSinceLastCompactify = 0;
      return newSetPtr;
    }

    /// <summary>
    /// Sums literal popcounts and, for fills, 31 × count for ones or 0 for zeros, corrected by one
    /// when a bit is flipped; e.g. 3 chunks of ones with bit 5 flipped count 93 − 1 = 92.
    /// </summary>
    public unsafe int Cardinality()
    {
      int sum = 0;
      for (int* ptr = myArray; *ptr != 0; ptr++)
      {
        int chunk = *ptr;
        if (0 != (chunk & CompressBitMask))
          sum += BitHacks.NumberOfBitSet(chunk & 0x7fffffff);
        else
        {
          // 1 exactly when the pollution field records a flipped bit.
          int hasNonpollutedBit = (PollutionMask == (chunk & PollutionMask)) ? 0 : 1;
          sum += (chunk & FillBitMask) != 0 ? BitsInCompressedChunk * (chunk & ChunksNumberMask) - hasNonpollutedBit : hasNonpollutedBit;
        }
      }
      return sum;
    }

    /// <summary>
    /// Allocates newCapacity words, copies as many as both blocks hold, zeroes the rest and frees
    /// the old block unless this is the first allocation; shrinking drops the words past
    /// newCapacity.
    /// </summary>
    private unsafe void Realloc(int newCapacity)
    {
      int* ptr = (int*)Marshal.AllocHGlobal(BytesInChunk * newCapacity).ToPointer();
      int minCapacity = Math.Min(myArrayCapacity, newCapacity);
      int i;
      for (i = 0; i < minCapacity; i++)
        ptr[i] = myArray[i];
      for (i = minCapacity; i < newCapacity; i++)
        ptr[i] = 0;
      if (myArrayCapacity > 0)
        DisposeUnmanagedResources();
      myArray = ptr;
      myArrayCapacity = newCapacity;
    }

    /// <summary>
    /// Counts words before the terminator; each literal or fill is one, whatever span it covers.
    /// </summary>
    public unsafe int NumberOfChunks()
    {
      int i = 0;
      for (int* ptr = myArray; *ptr != 0; ptr++)
        i++;
      return i;
    }

    /// <summary>
    /// Realloc calls this for the old block too and sets the capacity again straight after.
    /// </summary>
    protected override unsafe void DisposeUnmanagedResources()
    {
      Marshal.FreeHGlobal((IntPtr)myArray);
      myArrayCapacity = 0;
      myNumberOfChunksAddedSinceLastCompactify = 0;
    }

    /// <summary>
    /// Creates a fresh enumerator for the stored array and bit on each GetEnumerator call, so it
    /// can be enumerated more than once.
    /// </summary>
    private struct ConciseBitArrayEnumerable : IEnumerable<int>
    {
      readonly ConciseBitArray myArray;
      readonly Bit myBit;

      public ConciseBitArrayEnumerable(ConciseBitArray array, Bit bit)
      {
        myArray = array;
        myBit = bit;
      }

      public IEnumerator<int> GetEnumerator()
      {
        return new ConciseBitArrayEnumerator(myArray, myBit);
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    /// <summary>
    /// Enumerator of elements of one bit.
    /// </summary>
    private class ConciseBitArrayEnumerator : IEnumerator<int>
    {
      /// <summary>
      /// Pointer to the current chunk.
      /// </summary>
      private unsafe int* myCurrentChunk;

      /// <summary>
      /// Current bit.
      /// </summary>
      private readonly int myBit;

      /// <summary>
      /// Buffer of what is to be returned in Current property
      /// for certain the number of current calls to MoveNext.
      /// </summary>
      private Queue<int> myElementBuffer;
      
      /// <summary>
      /// The index of a first set (one)  bit at 32-bit-length chunk.
      /// </summary>
      private int myBaseIndex;

      
      /// <summary>
      /// The buffer of consequential elements is used when the elements going  on each other one by one
      /// without skipping any element.For example, in chunk 11111111 1100...00 10100...00 the indices of
      /// elements in the buffer 0 1 2 3 4 5 6 7 8 9 10 and 11 12 for the second of last chunks.  
      /// </summary>
      private int mySequentialElementBufferUpperThreshold;

      /// <summary>
      /// Starts at the head of the array's current block with an empty queue, index 0 and no
      /// sequential run.
      /// </summary>
      public unsafe ConciseBitArrayEnumerator(ConciseBitArray conciseBitArray, Bit bit)
      {
        myCurrentChunk = conciseBitArray.myArray;
        myElementBuffer = new Queue<int>(BitsInCompressedChunk);
        myBit = (int)bit;
      }
      /// <summary>
      /// Matching literal bits go to the queue; a matching fill sets a run that MoveNext steps
      /// through one index at a time, with indexes before a flipped bit queued and the flipped one
      /// skipped; a non-matching fill yields only its flipped index, if any.
      /// </summary>
      private unsafe void ProccessChunk() //without boundries checking!
      {
        if ((*myCurrentChunk & CompressBitMask) != 0)
        {
          for (int i = 0; i < BitsInCompressedChunk; i++)
          {
            // bit is set <=> 1. <1,0> -> (01),(00); <1,1> -> 
            if (IsIthBitFit(*myCurrentChunk,i))
              myElementBuffer.Enqueue(myBaseIndex + i);
          }//for
          myBaseIndex += BitsInCompressedChunk;
        }
        else
        {
          int cardinality = (*myCurrentChunk & ChunksNumberMask) * BitsInCompressedChunk;
          if ((*myCurrentChunk & PollutionMask) != PollutionMask)
          {
            int indexOfPollutedChunk = (*myCurrentChunk & PollutionMask) >> PollutionShift;
            // Example: 2 chunks of ones flipped at 3, enumerating ones from base 0, queues 0, 1
            // and 2, sets the run end to 62 and moves the base to 4, so 3 is never produced.
            if (myBit << FillBitShift == (*myCurrentChunk & FillBitMask))
            {
              for (int i = 0; i < indexOfPollutedChunk; i++)
                myElementBuffer.Enqueue(myBaseIndex + i);
              mySequentialElementBufferUpperThreshold = cardinality + myBaseIndex;
              myBaseIndex += indexOfPollutedChunk + 1;
            }
            else
            {
              // Only the flipped bit matches, so it is queued and the whole span skipped.
              myElementBuffer.Enqueue(myBaseIndex + indexOfPollutedChunk);
              myBaseIndex += cardinality;
            }
          }// pollution != pollution
          else //polluted
          {
            if (myBit << FillBitShift == (*myCurrentChunk & FillBitMask))
              mySequentialElementBufferUpperThreshold = cardinality + myBaseIndex;
            else
              myBaseIndex += cardinality;
          }
        }//else  the current chunk is fill chunk 
      } //proccessesChunk

      /// <summary>
      /// Indicates that the n<sup>th</sup> at the chunk is the same as current bit.
      /// </summary>
      /// <param name="chunk">Chunk</param>
      /// <param name="bitNumber">bit's number. a <code>0</code> denotes the last bit
      /// of the chunk (the least significant bit).</param>
      /// <returns><code>true</code> if the n<sup>th</sup> at the chunk is the same as current bit</returns>
      private bool IsIthBitFit(int chunk, int bitNumber)
      {
        return (chunk & 1 << bitNumber) == myBit << bitNumber;
      }

      #region [IEnumerator<Int32> Members]

      public void Dispose()
      {
        myElementBuffer = null;
      }

      /// <summary>
      /// Loads words until the queue has an entry or the base lies below the run end; the run end
      /// is reset first so that a word setting no run leaves only the queue to decide, and the
      /// terminator ends enumeration.
      /// </summary>
      public unsafe bool MoveNext()
      {
          while (myElementBuffer.Count == 0 && myBaseIndex >= mySequentialElementBufferUpperThreshold)
          {
            mySequentialElementBufferUpperThreshold = 0;
            if (*myCurrentChunk != EmptyChunkMarkerMask)
            {
              ProccessChunk();
              myCurrentChunk++;
            }
            else
              return false;
          }
          // Queued indexes all precede the current run, so draining them first keeps the output
          // ascending.
          Current = myElementBuffer.Count == 0 
                      ? myBaseIndex++ 
                      : myElementBuffer.Dequeue();
          return true;
      } //MoveNext
       
       /// <summary>
       /// Restarting requires a new enumerator from GetEnumerator.
       /// </summary>
       public void Reset()
      {
        throw new NotSupportedException();
      }

      public int Current { get; private set; }
      object IEnumerator.Current
      {
        get { return Current; }
      }

      #endregion
    }
    #region Utility Methods

    /// <summary>
    /// Yields the indexes of zero bits in ascending order; for an array from CreateEmpty that is
    /// every index below 31 × (2^25 − 1), far past MaxSize.
    /// </summary>
    public IEnumerable<int> AsZeroEnumerable()
    {
      return new ConciseBitArrayEnumerable(this, Bit.Zero);
    }

    /// <summary>
    /// Enumerates the indexes of set bits in ascending order.
    /// </summary>
    public IEnumerator<int> GetEnumerator()
    {
      return new ConciseBitArrayEnumerable(this, Bit.One).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Binary text of x left-padded with zeros to at least space digits; negative values give all
    /// 32 bits.
    /// </summary>
    private static string Fmt(int x, int space)
    {
      string str = Convert.ToString(x, 2);
      for (; str.Length < space; str = "0" + str) ;
      return str;
    }

    /// <summary>
    /// The terminator prints as &lt;zer&gt;, a literal as its 32 binary digits, a fill as compress
    /// bit, fill bit, 5-bit pollution and 25-bit count separated by bars.
    /// </summary>
    private static string ChunkToString(int chunk)
    {
      StringBuilder sb = new StringBuilder(40);
      if (chunk == 0)
        sb.Append("<zer> 0");
      else if ((chunk & CompressBitMask) != 0)
      {
        sb.Append("<lit> ");
        sb.Append(Fmt(chunk, BitsInChunk));
      }
      else
      {
        sb.Append("<fil> ");
        sb.Append(((chunk & CompressBitMask) != 0) ? '1' : '0');
        sb.Append('|');
        sb.Append(((chunk & FillBitMask) != 0) ? '1' : '0');
        sb.Append('|');
        sb.Append(Fmt((chunk & PollutionMask) >> PollutionShift, BitsForPollution));
        sb.Append('|');
        sb.Append(Fmt((chunk & ChunksNumberMask), PollutionShift));
      }
      return sb.ToString();
    }

    #endregion

    #region ICollection`1 Members

    /// <summary>
    /// Adding an index already present leaves the set unchanged.
    /// </summary>
    public void Add(int item)
    {
      Set(item);
    }

    /// <summary>
    /// Restores the empty state in place, keeping capacity and the inserted-word count: the head
    /// gets the fill CreateEmpty writes and every old word up to the first zero is cleared, so word
    /// 1 becomes the terminator.
    /// </summary>
    public unsafe void Clear()
    {
      *myArray = ProduceFillWord(ChunksNumberMask, Bit.Zero);
      // *(myArray+1) = index of concise bit array memory. at the start index == 0, that is EmptyChunkMarkerMask
      for (int* ptr = myArray + 1; *ptr != EmptyChunkMarkerMask; ptr++)
        *ptr = 0;
    }

    public bool Contains(int item)
    {
      return Get(item);
    }

    public void CopyTo(int[] array, int arrayIndex)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Returns the bit's value before clearing, so true means the index was present.
    /// </summary>
    public bool Remove(int item)
    {
      return GetAndUnset(item);
    }

    /// <summary>
    /// Recomputed by walking every word on each read.
    /// </summary>
    public int Count
    {
      get { return Cardinality(); }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    #endregion
  }
}
