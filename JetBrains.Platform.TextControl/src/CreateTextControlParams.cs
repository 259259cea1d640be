/*
 * Holds the inputs for creating a text control: a document, a window frame and the control type,
 * which comes from the generic argument. The WinForms variant adds a required scheme and optional
 * syntax highlighting and graphics provider. Each constructor throws ArgumentNullException for a
 * null required argument before it assigns anything, so the required readonly fields are never
 * null on a built instance.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Graphics;
using JetBrains.UI.WindowManagement;

namespace JetBrains.TextControl
{
  public class CreateTextControlParams<TTextControl> where TTextControl : ITextControl
  {
    [NotNull] public readonly IDocument Document;
    [NotNull] public readonly WindowFrame Frame;
    /// <summary>
    /// The generic argument fixes this when the object is built; for
    /// CreateWinFormsTextControlParams it is typeof(IWinFormTextControl).
    /// </summary>
    [NotNull] public readonly Type TextControlType = typeof (TTextControl);

    public CreateTextControlParams([NotNull] IDocument document, [NotNull] WindowFrame frame)
    {
      if (document == null) throw new ArgumentNullException("document");
      if (frame == null) throw new ArgumentNullException("frame");

      Document = document;
      Frame = frame;
    }
  }

  public class CreateWinFormsTextControlParams : CreateTextControlParams<IWinFormTextControl>
  {
    [NotNull] public readonly TextControlScheme Scheme;
    [CanBeNull] public readonly ISyntaxHighlighting SyntaxHighlighting;
    [CanBeNull] public readonly IEditorGraphicsProvider GraphicsProvider;

    public CreateWinFormsTextControlParams([NotNull] IDocument document, [NotNull] WindowFrame frame, [NotNull] TextControlScheme scheme,
      ISyntaxHighlighting hilite = null, IEditorGraphicsProvider graphicsprovider = null)
      : base(document, frame)
    {
      if (scheme == null) throw new ArgumentNullException("scheme");
      Scheme = scheme;
      SyntaxHighlighting = hilite;
      GraphicsProvider = graphicsprovider;
    }

    /// <summary>
    /// For use without a real window, this passes a dummy frame and the scheme from the default
    /// manager. The manager is dereferenced before any check, so passing null fails with
    /// NullReferenceException rather than ArgumentNullException.
    /// </summary>
    public CreateWinFormsTextControlParams([NotNull] IDocument document, 
      [NotNull] DefaultTextControlSchemeManager defaultTextControlSchemeManager)
      : this(document, WindowFrame.CreateDummyFrame(), defaultTextControlSchemeManager.GetScheme())
    {
    }
  }
}
