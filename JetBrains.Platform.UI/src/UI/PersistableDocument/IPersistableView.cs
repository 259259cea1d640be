/*
 * A view over a PersistableDocument, with an editable caption, Open and Close calls, and the
 * window frame that hosts it.
 */
using JetBrains.UI.WindowManagement;

namespace JetBrains.UI.PersistableDocument
{
  public interface IPersistableView
  {
    PersistableDocument Document { get; }
    string ViewCaption { get; set; }
    void Open();
    void Close();
    WindowFrame WindowFrame { get; }
  }
}
