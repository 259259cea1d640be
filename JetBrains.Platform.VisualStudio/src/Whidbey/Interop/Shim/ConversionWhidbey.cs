/*
 * Converts the line and column fields of a TextLineChange into DocumentCoords for its start, its
 * end before the edit and its end after the edit.
 */
using System;
using JetBrains.DocumentModel;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.Whidbey.Interop.Shim
{
  public static class ConversionWhidbey
  {
    #region TextLineChange

    public static DocumentCoords Start(this TextLineChange tchange)
    {
      return new DocumentCoords((Int32<DocLine>)tchange.iStartLine, (Int32<DocColumn>)tchange.iStartIndex);
    }

    public static DocumentCoords EndOld(this TextLineChange tchange)
    {
      return new DocumentCoords((Int32<DocLine>)tchange.iOldEndLine, (Int32<DocColumn>)tchange.iOldEndIndex);
    }

    public static DocumentCoords EndNew(this TextLineChange tchange)
    {
      return new DocumentCoords((Int32<DocLine>)tchange.iNewEndLine, (Int32<DocColumn>)tchange.iNewEndIndex);
    }

    #endregion
  }
}
