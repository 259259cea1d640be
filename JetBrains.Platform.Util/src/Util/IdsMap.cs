/*
 * Hands out sequential uint ids to distinct items, starting at a minimum, and keeps two maps in
 * step so lookups work both ways. It also tracks the bit width the ids need and raises
 * OnIdBitsIncreased when that width grows.
 */
using JetBrains.Util.DataStructures;

namespace JetBrains.Util {
  public delegate void BitsIncreasedHandler(int oldBits, int newBits);

  public class IdsMap<TItem> {
    private uint myLastId;
    private int myIdBits;
    private readonly CompactMap<TItem, uint> myIdsMap = new CompactMap<TItem, uint>();
    private readonly CompactMap<uint, TItem> myItemsMap = new CompactMap<uint, TItem>();

    public IdsMap() : this(0, 1) {
    }

    public IdsMap(uint minId, int expectedFilesCount) {
      myLastId = minId;
      myIdBits = 1;
      // Picks the smallest width where minId + expectedFilesCount is below 2^bits: minId 5 with 10
      // expected gives 15, so 4 bits.
      while (minId + expectedFilesCount >= (1 << myIdBits))
        myIdBits++;
    }

    public int IdBits {
      get { return myIdBits; }
    }

    public int Count {
      get { return myIdsMap.Count; }
    }

    public TItem GetItemById(uint id) {
      return myItemsMap[id];
    }

    public uint GetIdByItem(TItem item) {
      uint id;
      if (myIdsMap.TryGetValue(item, out id))
        return id;

      id = myLastId;

      myLastId++;

      myIdsMap.Add(item, id);
      myItemsMap.Add(id, item);

      // myLastId is the next id to hand out, so with 1 bit, handing out id 1 makes it 2 and the
      // width becomes 2.
      if (myLastId >= (1 << myIdBits)) {
        myIdBits++;
        if (OnIdBitsIncreased != null)
          OnIdBitsIncreased(myIdBits-1, myIdBits);
      }
      return id;
    }

    public bool HasId(TItem item) {
      return myIdsMap.ContainsKey(item);
    }

    public event BitsIncreasedHandler OnIdBitsIncreased;
  }
}
