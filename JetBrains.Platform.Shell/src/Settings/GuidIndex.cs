/*
 * Stores a 16-byte identifier as a struct with value equality, ordering, hashing and a short text
 * form, and also holds a table of named mount-point priorities. A value can be built from a Guid,
 * a byte array or hex text. Each of these writes into one shared byte buffer, and comparison and
 * hashing read that same memory as four uints. Binary serialization, the TypeConverter and the
 * XAML value serializer all write the plain ToString text and read it back through the string
 * constructor, so the text form and the parser must stay in step.
 */
namespace JetBrains.Application.Settings
{
  
  [System.SerializableAttribute()]
  [System.ComponentModel.TypeConverterAttribute(typeof(GuidIndex.GuidIndexConverter))]
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Explicit)]
  [System.Windows.Markup.ValueSerializerAttribute(typeof(GuidIndex.GuidIndexValueSerializer))]
  public unsafe partial struct GuidIndex : System.IFormattable, System.IComparable, System.IComparable<GuidIndex>, System.IEquatable<GuidIndex>, System.Runtime.Serialization.ISerializable 
  {
    
    /// <summary>
    /// The fixed 16-byte buffer and the four uint fields overlap at offsets 0, 4, 8 and 12. Bytes
    /// are written through myData, and CompareTo and GetHashCode read them four at a time.
    /// </summary>
    private const int BytesInGuid = 16;
    private const int DwordsInGuid = (GuidIndex.BytesInGuid / 4);
    [System.Runtime.InteropServices.FieldOffset(0)]
    private fixed byte myData[GuidIndex.BytesInGuid];
    [System.Runtime.InteropServices.FieldOffset(0)]
    private readonly uint myDwData0;
    [System.Runtime.InteropServices.FieldOffset(4)]
    private readonly uint myDwData1;
    [System.Runtime.InteropServices.FieldOffset(8)]
    private readonly uint myDwData2;
    [System.Runtime.InteropServices.FieldOffset(12)]
    private readonly uint myDwData3;
    /// <summary>
    /// All 16 bytes are zero, which is also what the string constructor yields for null or empty
    /// text.
    /// </summary>
    public static GuidIndex Empty = new GuidIndex(System.Guid.Empty);
    
    /// <summary>
    /// The bytes come in the order of Guid.ToByteArray, and the byte array constructor copies them
    /// as they are.
    /// </summary>
    public GuidIndex(System.Guid guid) : 
            this(guid.ToByteArray())
    {
    }
    
    /// <summary>
    /// Accepts hex digits in any case and skips every other character, so hyphens and braces are
    /// ignored. Null or empty text gives Empty.
    /// </summary>
    public unsafe GuidIndex([JetBrains.Annotations.CanBeNullAttribute()] string s)
    {
      // A struct constructor must assign the whole value before any return, including the early
      // return for empty input.
      this = new GuidIndex();
      if (JetBrains.Util.StringUtil.IsEmpty(s))
      {
        return;
      }
      GuidIndex index = new GuidIndex();
      bool hasHighNibble = false;
      uint currentByte = 0;
      int i = 0;
      foreach (char ch in s)
      {
        if (i >= GuidIndex.BytesInGuid)
        {
          break;
        }
        uint code = (uint) ch;
        // This sentinel stays when the character is not a hex digit, and the check below then
        // skips that character.
        uint digit = 4294967295;
        if ((((code >= ((uint) 48)) && (code <= ((uint) 57)))))
        {
          digit = code - 48;
        }
        else
        {
          if ((((code >= ((uint) 65)) && (code <= ((uint) 70)))))
          {
            digit = (code - ((uint)65) + ((uint)10));
          }
          else
          {
            if ((((code >= ((uint) 97)) && (code <= ((uint) 102)))))
            {
              digit = (code - ((uint)97) + ((uint)10));
            }
          }
        }
        if (digit != 0xFFFFFFFF)
        {
          unchecked {
          currentByte |= digit;
          }
          // Digits pair up high nibble first: for "1a" the 1 is shifted to 0x10, the a is ORed in
          // to give 0x1A, and the pair is stored in the next byte.
          if (unchecked((hasHighNibble)))
          {
            unchecked {
            index.myData[i++] = unchecked((byte) currentByte);
            }
            hasHighNibble = false;
            currentByte = 0;
          }
          else
          {
            currentByte <<= 4;
            hasHighNibble = true;
          }
        }
      }
      // Parsing stops after 16 bytes, a trailing unpaired digit is dropped, and bytes not reached
      // stay zero. For example, "{1A-2b}" gives 0x1A, 0x2B and fourteen zeros.
      this = index;
    }
    
    /// <summary>
    /// Copies at most 16 bytes. A shorter array leaves the remaining bytes zero, and a longer one
    /// is cut off.
    /// </summary>
    public unsafe GuidIndex(byte[] data)
    {
      GuidIndex index = new GuidIndex();
      for (int i = 0; (i < GuidIndex.BytesInGuid) && (i < data.GetLength(0)); i++)
      {
        index.myData[i] = data[i];
      }
      this = index;
    }
    
    public static GuidIndex Parse(string s)
    {
      return new GuidIndex(s);
    }
    
    public static GuidIndex NewGuid()
    {
      return new GuidIndex(System.Guid.NewGuid());
    }

    /// <summary>
    /// Writes 32 uppercase hex digits with no separators, in stored byte order, so the string
    /// constructor reads the result back to the same bytes.
    /// </summary>
    public override unsafe string ToString()
    {
      GuidIndex index = this;
      char[] chars = new char[GuidIndex.BytesInGuid * 2];
      for (int i = 0; i < GuidIndex.BytesInGuid; i++)
      {
        uint high = (((uint) index.myData[i]) >> 4) & 15;
        uint low = ((uint) index.myData[i]) & 15;
        chars[i * 2] = (char) (high < 10 ? high + 48 : high - 10 + 65);
        chars[(i * 2) + 1] = (char) (low < 10 ? low + 48 : low - 10 + 65);
      }
      return new string(chars);
    }

    /// <summary>
    /// These overloads format the value returned by ToGuid, not the 32-digit text of ToString(), so
    /// their output can differ from it.
    /// </summary>
    public string ToString(string format)
    {
      return this.ToGuid().ToString(format);
    }
    
    public string ToString(string format, System.IFormatProvider formatProvider)
    {
      return this.ToGuid().ToString(format, formatProvider);
    }
    
    /// <summary>
    /// Null sorts before every GuidIndex, and any object of another type is reported as greater
    /// than this one.
    /// </summary>
    public int CompareTo(object obj)
    {
      if (null == obj)
      {
        return 1;
      }
      if (!(obj is GuidIndex))
      {
        return -1;
      }
      return this.CompareTo(((GuidIndex) obj));
    }
    
    /// <summary>
    /// Compares the four dwords in order as unsigned values. The result is zero only when all
    /// 16 bytes match.
    /// </summary>
    public int CompareTo(GuidIndex other)
    {
      // Each dword is read in the machine's byte order. On a little-endian machine byte 3 is the
      // most significant of the first dword, so this order can differ from the order of the
      // ToString text.
      int result = this.myDwData0.CompareTo(other.myDwData0);
      if (result != 0)
      {
        return result;
      }
      unchecked {
      result = this.myDwData1.CompareTo(other.myDwData1);
      }
      if (result != 0)
      {
        return result;
      }
      unchecked {
      result = this.myDwData2.CompareTo(other.myDwData2);
      }
      if (result != 0)
      {
        return result;
      }
      unchecked {
      result = this.myDwData3.CompareTo(other.myDwData3);
      }
      if (result != 0)
      {
        return result;
      }
      return 0;
    }
    
    public bool Equals(GuidIndex other)
    {
      return (0 == this.CompareTo(other));
    }

    public override bool Equals(object obj)
    {
      if ((object.ReferenceEquals(null, (obj))))
      {
        return false;
      }
      // Requires the exact type, so only a boxed GuidIndex can compare equal.
      if (!(obj.GetType() == typeof(GuidIndex)))
      {
        return false;
      }
      return this.Equals(((GuidIndex) obj));
    }

    /// <summary>
    /// Starts from 0, so the first step gives myDwData0 itself. Each later step multiplies by 397,
    /// with wraparound allowed, and XORs in the next dword.
    /// </summary>
    public override int GetHashCode()
    {
      uint hash = 0;
      unchecked {
      hash = (hash * 397) ^ this.myDwData0;
      hash = (hash * 397) ^ this.myDwData1;
      hash = (hash * 397) ^ this.myDwData2;
      hash = (hash * 397) ^ this.myDwData3;
      }
      return unchecked((int) hash);
    }
    
    public static bool operator ==(GuidIndex left, GuidIndex right)
    {
      return left.Equals(right);
    }
    
    public static bool operator !=(GuidIndex left, GuidIndex right)
    {
      return !(left.Equals(right));
    }
    
    void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
      // The value is stored as its ToString text under the name of the Guid type, and the
      // constructor below parses it back with the string constructor.
      info.AddValue(typeof(System.Guid).Name, this.ToString());
    }
    
    private GuidIndex(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : 
            this(info.GetString(typeof(System.Guid).Name))
    {
    }
    
    [JetBrains.Annotations.UsedImplicitlyAttribute()]
    public class GuidIndexConverter : JetBrains.Util.Reflection.TypeConverterBase<GuidIndex>
    {
      
      /// <summary>
      /// Converts to and from the same 32-digit text that ToString writes and the string
      /// constructor parses.
      /// </summary>
      public GuidIndexConverter() : 
              base(((context, culture, value) => value.ToString()), ((context, culture, value) => new GuidIndex(value)))
      {
      }
    }
    
    [JetBrains.Annotations.UsedImplicitlyAttribute()]
    public class GuidIndexValueSerializer : JetBrains.Util.Reflection.ValueSerializerBase<GuidIndex>
    {
      
      public GuidIndexValueSerializer() : 
              base(((context, value) => value.ToString()), ((context, value) => new GuidIndex(value)))
      {
      }
    }
  }
}

namespace JetBrains.Application.Settings
{
  
  /// <summary>
  /// Named priority values for settings storage mount points. They run from 1000000 for ambient
  /// storage down to -1000000 for the smart layer, with gaps of powers of ten between the named
  /// levels.
  /// </summary>
  public static class SettingsStorageMountPointPriorityClasses
  {
    public static readonly double AmbientStorage = 1000000;
    public static readonly double GlobalAllProductStorage = -1;
    public static readonly double GlobalPerProductStorage = -10;
    public static readonly double HierarchyStorage = -1000;
    public static readonly double TemporaryOverrideWriteOperations = -100000;
    public static readonly double SyntheticPriorityOfSmartLayer = -1000000;
  }
}
