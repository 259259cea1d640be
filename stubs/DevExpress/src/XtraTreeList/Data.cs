// Stand-in for DevExpress XtraTreeList.Data (the product is not to be had here): the value type of an unbound column.
namespace DevExpress.XtraTreeList.Data
{
  public enum UnboundColumnType
  {
    Integer,
    String,
    Boolean,
    Object
  }
}
