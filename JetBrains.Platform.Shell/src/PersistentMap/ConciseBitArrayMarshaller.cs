/*
 * Declares a base for marshallers whose output size varies by value, and the part of the
 * ConciseBitArray marshaller that sizes its output and adapts it to projected collections.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;
using JetBrains.Util.Caches;
using JetBrains.Util.dataStructures;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.Util.Special;

namespace JetBrains.Application.PersistentMap
{
  public abstract class UnsafeNonfixedSizeMarshaler<T> : IUnsafeMarshaller<T>
  {
    public abstract int GetMarshalledSize(T arg);
    public abstract unsafe int Marshal(T arg, byte* buffer, int maxlen);
    public abstract unsafe T Unmarshal(byte* serializedData, int len);

    /// <summary>
    /// Always zero for these marshallers. Per-value sizes come from GetMarshalledSize.
    /// </summary>
    public int FixedSize
    {
      get { return 0; }
    }
  }

  /// <summary>
  /// Marshal ConciseBitArray 
  /// </summary>
  public partial class ConciseBitArrayMarshaller : UnsafeNonfixedSizeMarshaler<ConciseBitArray>
  {
    public static IUnsafeMarshaller<ICollection<T>> TransformedCollectionMarshaller<T>(
      Func<T, int> directConvert, Func<int, T> inverseConvert)
    {
      // Marshalling unwraps a ProjectedCollection to its original ConciseBitArray, so only
      // collections produced by such a projection can be passed. Unmarshalling wraps the decoded
      // array in a new projection that uses the two converters.
      return new UnsafeDelegatedMarshaller<ICollection<T>, ConciseBitArray>
      (Instance, x => (ConciseBitArray)((ProjectedCollection<T, int>)x).OriginalCollection,
      x => new ProjectedCollection<T, int>((ICollection<int>)x, directConvert, inverseConvert));
    }

    protected ConciseBitArrayMarshaller()
    {
    }

    public override int GetMarshalledSize(ConciseBitArray arg)
    {
      // Four units per unit of Capacity, plus four more. For example, a capacity of 3 gives 16.
      return 4 * (arg.Capacity + 1);
    }

    public static ConciseBitArrayMarshaller Instance = new ConciseBitArrayMarshaller();
  }
}
