/*
 * Bundles what is needed to open a persistent map, namely its one-byte id and its key and value
 * marshallers, behind a non-generic base type, which lets LevelDbDriver accept it without type
 * arguments. NewInstance captures the concrete types in PersistentMapOpenParams. The generic
 * getters cast the stored marshallers back to whatever type the caller asks for.
 */
namespace JetBrains.Application.PersistentMap
{
  public abstract class PersistentMapOpenParamsBase
  {
    public abstract byte MapUniqueId { get; }
    public abstract IUnsafeMarshaller<TKey> GetKeyMarshaller<TKey>();
    public abstract IUnsafeMarshaller<TValue> GetValueMarshaller<TValue>();

    public static PersistentMapOpenParamsBase NewInstance<TKey, TValue>(byte uniqueTableNumber,
                                                                        IUnsafeMarshaller<TKey> keyMarshaller,
                                                                        IUnsafeMarshaller<TValue> valueMarshaller)
    {
      return new PersistentMapOpenParams<TKey, TValue>(uniqueTableNumber, keyMarshaller, valueMarshaller);
    }
  }

  internal class PersistentMapOpenParams<TKey, TValue> : PersistentMapOpenParamsBase
  {
    private readonly byte myUniqueNumber;
    private readonly IUnsafeMarshaller<TKey> myKeyMarshaller;
    private readonly IUnsafeMarshaller<TValue> myValueMarshaller;

    public PersistentMapOpenParams(byte uniqueTableNumber, IUnsafeMarshaller<TKey> keyMarshaller,
                                   IUnsafeMarshaller<TValue> valueMarshaller)
    {
      myUniqueNumber = uniqueTableNumber;
      myKeyMarshaller = keyMarshaller;
      myValueMarshaller = valueMarshaller;
    }

    public override byte MapUniqueId
    {
      get { return myUniqueNumber; }
    }

    public override IUnsafeMarshaller<TKey1> GetKeyMarshaller<TKey1>()
    {
      // The cast is checked only at run time. Asking for a TKey1 other than the stored key type
      // throws InvalidCastException, unless the marshaller object also implements that interface.
      return (IUnsafeMarshaller<TKey1>) myKeyMarshaller;
    }

    public override IUnsafeMarshaller<TValue1> GetValueMarshaller<TValue1>()
    {
      return (IUnsafeMarshaller<TValue1>) myValueMarshaller;
    }
  }
}
