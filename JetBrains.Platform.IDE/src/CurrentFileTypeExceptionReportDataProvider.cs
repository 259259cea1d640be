/*
 * Builds, when an exception report is collected, a line naming the extension of the file in the
 * last focused text control, by asking every registered handler and joining their answers.
 * Handlers are other components that add themselves to Handlers for their own lifetime, so the set
 * can change while the shell runs. ProvideExceptionData hands the shell locks and the focused
 * control to each handler in turn and stores the joined text in the exception's Data under the key
 * CurrentFileExtension.
 */
namespace JetBrains.IDE {
  [global::JetBrains.Application.ShellComponent]
  public class CurrentFileTypeExceptionReportDataProvider : global::JetBrains.Application.ExceptionReport.IExceptionReportDataProvider {
    [global::JetBrains.Annotations.CanBeNull]
    readonly global::JetBrains.TextControl.Impl.TextControlProperties myTextControlProperties;
    readonly global::JetBrains.Application.IShellLocks myShellLocks;

    public global::JetBrains.DataFlow.ViewableCollection<CurrentFileTypeExceptionReportDataProvider.IHandler> Handlers {
      get;
      private set;
    }

    public CurrentFileTypeExceptionReportDataProvider(global::JetBrains.DataFlow.Lifetime lifetime, global::JetBrains.Application.IShellLocks shellLocks, [global::System.Runtime.InteropServices.Optional, global::JetBrains.Annotations.CanBeNull] global::JetBrains.TextControl.Impl.TextControlProperties textControlProperties) {
      myTextControlProperties = textControlProperties;
      myShellLocks = shellLocks;
      Handlers = new global::JetBrains.DataFlow.ViewableCollection<IHandler>(lifetime);
    }

    public void ProvideExceptionData(global::System.Exception ex) {
      // The text control properties are an optional constructor argument, so when they are absent,
      // or no text control has focus, nothing is added to ex.Data.
      if (myTextControlProperties == null)
        return;
      var control = myTextControlProperties.LastFocusedTextControl.Value;
      if (control == null)
        return;
      // The handlers' results go into list, which is joined into builder and attached to ex.Data.
      var builder = new global::System.Text.StringBuilder();
      builder.Append("Current file extension: ");
      var list = new global::System.Collections.Generic.List<string>();
      foreach (var handler in Handlers)
        list.AddRange(handler.Handle(myShellLocks, control));
      // Example: handlers returning ["cs"] and an empty list give "Current file extension: cs";
      // with no handlers the value is the prefix with nothing after it.
      builder.Append(string.Join(", ", list));
      ex.Data["CurrentFileExtension"] = builder.ToString();
    }

    public interface IHandler {
      global::System.Collections.Generic.ICollection<string> Handle(global::JetBrains.Application.IShellLocks shellLocks, global::JetBrains.TextControl.ITextControl focusedTextControl);
    }
  }
}
