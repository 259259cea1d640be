/*
 * Serves as the single entry point that opens LevelDB-backed databases and hands out typed maps
 * and key-only views over them. The private constructor runs the native interop initialization
 * when Instance is created. OpenDb passes the directory path on to KeyValueLevelDbImpl. The
 * overloads that take open params only unpack the unique id and the marshallers before calling the
 * explicit overloads.
 */
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  public sealed class LevelDbDriver : IKeyValueDbDriver<FileSystemPath, PersistentMapOpenParamsBase>
  {
    /// <summary>
    /// Length of map unique id in bytes
    /// </summary>
    public const int MapIdentifierLengthInBytes = 1;

    public static readonly LevelDbDriver Instance = new LevelDbDriver();

    private LevelDbDriver()
    {
      LevelDbInterop.InitIfNecessary();
    }

    #region Implementation of IKeyValueDbDriver<in FileSystemPath, out PersistentMapOpenParamsBase>

    public IKeyValueDb OpenDb(FileSystemPath dir, Lifetime lifetime)
    {
      return new KeyValueLevelDbImpl(dir.ToString(), lifetime);
    }

    public IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(IKeyValueDb db, byte mapUniqueId,
      IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller)
    {
      return new PersistentSortedMapLevelDb<TKey, TValue>(db, mapUniqueId, keyMarshaller, valueMarshaller);
    }

    public IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(IKeyValueDb db,
                                                                   PersistentMapOpenParamsBase mapOpenParamsBase)
    {
      return GetMap<TKey, TValue>(db, mapOpenParamsBase.MapUniqueId, mapOpenParamsBase.GetKeyMarshaller<TKey>(),
        mapOpenParamsBase.GetValueMarshaller<TValue>());
    }

    /// <summary>
    /// The view is backed by a new map that has no value marshaller.
    /// </summary>
    public ICollection<TKey> GetAsKeyCollection<TKey>(IKeyValueDb db, byte mapUniqueId,
                                                      IUnsafeMarshaller<TKey> keyMarshaller)
    {
      return new LevelDbProjectedCollection<TKey>(db, mapUniqueId, keyMarshaller);
    }

    public ICollection<TKey> GetAsKeyCollection<TKey>(IKeyValueDb db,
                                                      PersistentMapOpenParamsBase mapOpenParamsBase)
    {
      return GetAsKeyCollection<TKey>(db, mapOpenParamsBase.MapUniqueId, mapOpenParamsBase.GetKeyMarshaller<TKey>());
    }

    #endregion

    /// <summary>
    /// The cast to byte keeps only the low eight bits, so an id of 257 is stored as 1. The buffer
    /// must hold at least MapIdentifierLengthInBytes bytes.
    /// </summary>
    public static unsafe void WriteMapIdentifierIntoRawBytes(byte* rawbytes, int mapUniqueId)
    {
      *rawbytes = (byte) mapUniqueId;
    }
  }
}
