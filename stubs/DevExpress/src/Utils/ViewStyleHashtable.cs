// Stand-in for DevExpress Utils' ViewStyleHashtable (the product is not to be had here): named appearances of a view.
using System.Collections;

namespace DevExpress.Utils
{
  public class ViewStyleHashtable : Hashtable
  {
    public AppearanceObject this[string name]
    {
      get { return (AppearanceObject)base[name]; }
      set { base[name] = value; }
    }
  }
}
