/*
 * Copy-on-write ordering state for each metadata table, indexed by table id. SetState returns a
 * changed copy and leaves the original untouched, and CreateFromSortedTablesList marks the given
 * tables SORTED while leaving the rest at the enum's default.
 */
namespace JetBrains.Metadata.Access
{
  public class TablesOrderingState
  {
    private readonly TableOrderingState[] myState;

    private TablesOrderingState()
    {
      // Has 45 slots, so any table id that casts to 45 or more throws IndexOutOfRangeException.
      myState = new TableOrderingState[45];
    }

    private TablesOrderingState(TablesOrderingState other)
      : this()
    {
      System.Array.Copy(other.myState, myState, myState.Length);
    }

    public TableOrderingState this[MetadataTableId tableId]
    {
      get { return myState[(int)tableId]; }

      private set { myState[(int)tableId] = value; }
    }

    public TablesOrderingState SetState(MetadataTableId tableId, TableOrderingState newState)
    {
      var result = new TablesOrderingState(this);
      result[tableId] = newState;
      return result;
    }

    public static TablesOrderingState CreateFromSortedTablesList(params MetadataTableId[] sortedTables)
    {
      var result = new TablesOrderingState();
      foreach (var sortedTableId in sortedTables)
      {
        result[sortedTableId] = TableOrderingState.SORTED;
      }
      return result;
    }
  }
}
