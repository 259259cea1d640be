using System;
using JetBrains.Annotations;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.Package
{
  /// <summary>
  /// Writes a command's text into the IDE's OLECMDTEXT buffer when the IDE queries the command status.
  /// </summary>
  public static class OleCmdText
  {
    /// <summary>
    /// Writes the text as the command's name, if the IDE asked for the name: at most the buffer's size less one characters,
    /// zero-terminated; the count of characters written goes to <c>cwActual</c>.
    /// </summary>
    public static unsafe void SetText([NotNull] OLECMDTEXT* pOleText, [NotNull] string text)
    {
      if (pOleText == null) throw new ArgumentNullException("pOleText");
      if (text == null) throw new ArgumentNullException("text");
      if ((pOleText->cmdtextf & (uint) OLECMDTEXTF.OLECMDTEXTF_NAME) == 0 || pOleText->cwBuf == 0)
        return;
      // The buffer starts at rgwz and holds cwBuf characters.
      char* buffer = &pOleText->rgwz;
      int count = Math.Min(text.Length, (int) pOleText->cwBuf - 1);
      for (int i = 0; i < count; i++)
        buffer[i] = text[i];
      buffer[count] = '\0';
      pOleText->cwActual = (uint) count;
    }
  }
}
