/*
 * Holds the arguments for creating a Visual Studio text control: the document, its WPF text view
 * and an optional solution, on top of the document and window frame kept by the base parameters.
 */
using System;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.UI.WindowManagement;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using Microsoft.VisualStudio.Text.Editor;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  public class CreateVsTextControlDevTenParams: CreateTextControlParams<VsTextControlDevTen>
  {
    [NotNull] public readonly VsDocumentWhidbey Document;
    [CanBeNull] public readonly ISolution Solution;
    [NotNull] public readonly IWpfTextView VsTextView;

    public CreateVsTextControlDevTenParams(
      [NotNull] VsDocumentWhidbey document,
      [NotNull] IWpfTextView textview,
      WindowFrame frame,
      [CanBeNull] ISolution solution
      )
      : base(document, frame)
    {
      // The base constructor has already received document before these checks run. Only the
      // fields set here are guarded.
      if (document == null)
        throw new ArgumentNullException("document");

      if (textview == null)
        throw new ArgumentNullException("textview");

      Document = document;
      VsTextView = textview;
      Solution = solution;
    }

    /// <summary>
    /// Convenience overload with a different argument order. It leaves Solution null.
    /// </summary>
    public CreateVsTextControlDevTenParams(
      [NotNull] VsDocumentWhidbey document,
      WindowFrame frame,
      [NotNull] IWpfTextView textview
      )
      : this(document, textview, frame, null)
    {}
  }
}
