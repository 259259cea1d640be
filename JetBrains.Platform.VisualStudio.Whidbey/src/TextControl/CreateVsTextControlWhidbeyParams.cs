/*
 * Bundles the document and Visual Studio text view that a VsTextControlWhidbey is built from. The
 * document and window frame are also handed to the base parameters.
 */
using JetBrains.Annotations;
using JetBrains.DocumentManagers;
using JetBrains.TextControl;
using JetBrains.UI.WindowManagement;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Shim.TextManager;


namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  public class CreateVsTextControlWhidbeyParams : CreateTextControlParams<VsTextControlWhidbey>
  {
    [NotNull]
    public readonly VsDocumentWhidbey Document;

    [NotNull]
    public readonly IVsTextView VsTextView;

    public CreateVsTextControlWhidbeyParams([NotNull] VsDocumentWhidbey document, [NotNull] IVsTextView textview, [NotNull] WindowFrame frame)
      : base(document, frame)
    {
      // A null document throws, and a null text view fails the assertion; the frame is not checked
      // here.
      if (document == null) throw new System.ArgumentNullException("document");
      textview.AssertNotNull();

      Document = document;
      VsTextView = textview;
    }
  }
}
