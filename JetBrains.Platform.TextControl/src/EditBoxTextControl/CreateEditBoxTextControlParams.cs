/*
 * Creation parameters for an EditBoxTextControl; they pass only the document and window frame to
 * the generic base for that control type and add nothing of their own.
 */
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.UI.WindowManagement;

namespace JetBrains.TextControl.EditBoxTextControl
{
  public class CreateEditBoxTextControlParams : CreateTextControlParams<EditBoxTextControl>
  {
    //  ---------------------------------------------------------------------------

    public CreateEditBoxTextControlParams([NotNull] IDocument document, WindowFrame frame) : base(document, frame) {}

    //  ---------------------------------------------------------------------------
  }
}
