/*
 * Wraps a byte array so XAML serialization can write and read it as Base64 text. The type
 * converter and the value serializer registered on the class do the same two conversions: Content
 * goes to a Base64 string, and a string comes back as a new blob. A conversion failure is logged
 * and replaced by an empty string or an empty-array blob instead of propagating. Equality is by
 * byte content, and a blob can also be compared directly with a raw byte array.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;
using JetBrains.Util;
using JetBrains.Util.Reflection;

namespace JetBrains.Application.Settings.Storage.Format
{
	// Stores a value of type byte[] for XAML streaming. It must be of our type or XamlWriter will err on arbitrary byte[] streams.
	[DefaultProperty("Content")]
  [TypeConverter(typeof(Base64BlobConverter))]
  [ValueSerializer(typeof(Base64BlobValueSerializer))]
  [ContentProperty("Content")]
  public class Base64Blob
  {
    /// <summary>
    /// Hidden marks the array itself as not designer-serialized; the class-level converter and
    /// value serializer supply its text form instead.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public byte[] Content { get; set; }

    public override string ToString()
    {
      // Shows only the length, never the bytes: 1024 bytes gives Base64(1,024) where the culture
      // groups digits with commas, and NULL when Content is unset.
      return string.Format("Base64({0})", Content != null ? Content.Length.ToString("N0") : "NULL");
    }

    #region Equality members
    /// <summary>
    /// A null argument is never equal, even when Content is null too; otherwise a shared reference
    /// matches at once and distinct arrays are compared element by element.
    /// </summary>
    public bool Equals(byte[] other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(Content, other)) return true;
      if (Content == null) return false;
      return Content.SequenceEqual(other);
    }

    public bool Equals(Base64Blob other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Two blobs with null Content count as equal, unlike Equals(byte[]) given a null argument.
      if (Content == null) return other.Content == null;
      return Equals(other.Content);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj is Base64Blob) return Equals((Base64Blob) obj);
      // Accepting a byte[] lets a blob be compared with a raw array holding the same bytes.
      return obj is byte[] && Equals((byte[]) obj);
    }

    public override int GetHashCode()
    {
      // Null Content hashes to 0, consistent with two null-content blobs being equal.
      return Content == null ? 0 : ArrayUtil.GetHashCode(Content);
    }
    #endregion
  }

  public class Base64BlobConverter : TypeConverterBase<Base64Blob>
  {
    public Base64BlobConverter()
      : base((context, blob, logger) =>
               {
                 try
                 {
                   // A null Content makes ToBase64String throw, so such a blob lands in the catch
                   // and is written as an empty string.
                   return Convert.ToBase64String(blob.Content);
                 }
                 catch (Exception ex)
                 {
                   logger.LogOuterDataException(ex, "Error converting BLOB content to a BASE64 string.");
                   return "";
                 }
               },
             (cultureInfo, s, logger) =>
               {
                 try
                 {
                   return new Base64Blob {Content = Convert.FromBase64String(s)};
                 }
                 catch (Exception ex)
                 {
                   logger.LogOuterDataException(ex, "Error converting BASE64 string to BLOB content.");
                   // Unparsable text yields a blob holding an empty array rather than null
                   // Content; an empty string parses to an empty array without reaching the catch.
                   return new Base64Blob {Content = EmptyArray<byte>.Instance};
                 }
               })
    {}
  }

  public class Base64BlobValueSerializer : ValueSerializerBase<Base64Blob>
  {
    public Base64BlobValueSerializer()
      : base((blob, logger) =>
               {
                 try
                 {
                   // Mirrors the type converter, so both serialization routes produce the same
                   // text for the same blob and the same fallbacks on failure.
                   return Convert.ToBase64String(blob.Content);
                 }
                 catch (Exception ex)
                 {
                   logger.LogOuterDataException(ex, "Error converting BLOB content to a BASE64 string.");
                   return "";
                 }
               },
             (s, logger) =>
               {
                 try
                 {
                   return new Base64Blob {Content = Convert.FromBase64String(s)};
                 }
                 catch (Exception ex)
                 {
                   logger.LogOuterDataException(ex, "Error converting BASE64 string to BLOB content.");
                   return new Base64Blob {Content = EmptyArray<byte>.Instance};
                 }
               })
    {}
  }
}
