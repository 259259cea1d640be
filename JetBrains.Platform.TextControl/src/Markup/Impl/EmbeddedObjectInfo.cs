/*
 * An immutable pair of a document range marker and a key. Both are set once in the constructor and
 * exposed only through getters.
 */
using JetBrains.DocumentModel;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup.Impl
{
  public class EmbeddedObjectInfo
  {
    public EmbeddedObjectInfo(IRangeMarker rangeMarker, Key key)
    {
      myRangeMarker = rangeMarker;
      myKey = key;
    }

    public IRangeMarker RangeMarker
    {
      get { return myRangeMarker; }
    }

    public Key Key
    {
      get { return myKey; }
    }

    private readonly IRangeMarker myRangeMarker;
    private readonly Key myKey;
  }
}
