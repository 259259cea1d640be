namespace JetBrains.TextControl.Graphics
{
using System;
using System.Drawing;

/// <summary>
/// Chained hash table keyed by FontAttributes. Bucket 0 is a sentinel, and an index of 0 means the
/// end of a chain or absent.
/// </summary>
public sealed class FontAttributesHashTable
{
    public FontAttributesHashTable()
    {
        Clear();
    }

    public FontAttributesHashTable(int initialSize)
    {
        _count = 0;
        Resize((uint)initialSize);
    }

    /// <summary>Get the number of key-value pair entries in this Hashtable</summary>
    public int Count { get { return (int)_count; } }

    public void DisposeValues()
    {
      // Iterates over every slot, sentinel and unused ones included. Slots whose value is not
      // disposable are skipped.
      for (int i = 0; i < _buckets.Length; i++)
        (_buckets[i].value as IDisposable)?.Dispose();
    }


    /// <summary>
    /// Gets the value associated with the specified key.
    /// <p>When used to set a value the previous value is overwritten silently.</p>
    /// </summary>
    /// <param name="key">a hashable object ({@link Object#GetHashCode()} and {@link Object#Equals(Object)} are defined).</param>
    public object this[FontAttributes key] 
    {
        get
        { 
            uint prev, cd;
            uint collisions = SearchCollisions(key, out prev, out cd);
            // The found index is never 0 for a stored key, so 0 means missing.
            return collisions != 0 ? _buckets[collisions].value : null; 
        }
        set
        {
            Add(key, value);
        }
    }
    
     private void Add(FontAttributes key, object value)
        {
            uint prev, ch;
            // The out parameters are declared (tableIndex, prevIndex), so ch receives tableIndex,
            // the chain slot.
            uint collisions = SearchCollisions(key, out ch, out prev);

            //update existing
            if (collisions != 0)
            {
                _buckets[collisions].value = value;
                return;
            }

            //add new one
            uint bucket = _firstFree;
            if (bucket != 0)
            {
                _firstFree = _buckets[bucket].next;
            }
            else bucket = (uint)_count + 1;

            _buckets[bucket].key = key;
            _buckets[bucket].value = value;
            _buckets[bucket].next = _hashTable[ch];

            _hashTable[ch] = bucket;
            _count += 1;


            // Grows to the next prime before the last slot is used, so bucket + 1 always stays in
            // range.
            if (_count == _buckets.Length - 1) { Resize(_size + 1); }

        }

    public void Clear()
    {
        _count = 0;

        _hashTable = null;
        Resize(0);
    }

    
    
    
    
    
    internal uint _count;
    internal uint _size;
    internal uint _firstFree;
    internal uint[] _hashTable;
    internal bucket[] _buckets;  //Preset length

    private class HashTableParams
    {
        public static readonly uint[] TableSizes = {
3,  5,  11,  23,  47,  101,  199,  397,  797,  1597,
3191,  6397,  12799,  25589, 51199,  102397,  204793,
409579,  819157,  2295859,  4591721,  9183457,  18366923,
36733847,  73467739,  146935499,  293871013,  587742049,  1175484103
};

        public const uint maxBucketsPerIndex = 2;
        public HashTableParams() {
        }
    }

    internal struct bucket    
    {        
        public FontAttributes key;        
        public object value;        
        public uint next;    
    }


    internal void Resize(uint desiredSize)
    {
        uint i = 0;
        // Picks the smallest listed prime that is at least desiredSize. The bucket array is twice
        // that prime.
        while (desiredSize > HashTableParams.TableSizes[i])
            i++;
        uint newSize = _size = HashTableParams.TableSizes[i];
        uint tableLength = newSize * 2;

        _firstFree = 0;

        //save old ones for future copy
        bucket[] oldBuckets = _buckets;

        //construct new table
        if (_count > 0 || _hashTable == null || _hashTable.Length != newSize)
        {
            _hashTable = new uint[newSize];
            _buckets = new bucket[tableLength];
        }
        //add from old table to new one
        if (_count > 0)
        {
            int oldLength = oldBuckets.Length;
            Array.Copy(oldBuckets, _buckets, oldLength);
            for (i = 1; i < oldLength; i++)
            {
                // Rehashes every copied slot into the new chain heads by key hash modulo the new
                // prime.
                uint ch = (uint)(_buckets[i].key.GetHashCode()) % newSize;
                _buckets[i].next = _hashTable[ch];
                _hashTable[ch] = i;
            }
        }
    }


    internal uint SearchCollisions(FontAttributes key, out uint tableIndex, out uint prevIndex)
    {
        // The key is written into slot 0 so the walk always ends. Reaching 0 means the key is
        // absent.
        _buckets[0].key = key; //The sentinel
        uint curIndex = _hashTable[tableIndex = (uint)(key.GetHashCode()) % _size];
        prevIndex = 0;
        while (! (key == _buckets[curIndex].key) )
        {
            curIndex = _buckets[prevIndex = curIndex].next;
        }
        return curIndex;
    }

}
}
