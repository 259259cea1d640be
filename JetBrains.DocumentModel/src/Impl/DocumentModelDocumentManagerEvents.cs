using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.DocumentModel.Impl
{
  /// <summary>
  /// Events of all documents in one place, for listeners that do not subscribe to each document:
  /// a document whose whole underlying text stream is replaced fires the replaced range and the
  /// new stamp before and after.
  /// </summary>
  [ShellComponent]
  public class DocumentModelDocumentManagerEvents
  {
    [NotNull] public readonly ISignal<JetTuple<TextRange, int>> BeforeReplaceStream = new Signal<JetTuple<TextRange, int>>("DocumentModelDocumentManagerEvents.BeforeReplaceStream");
    [NotNull] public readonly ISignal<JetTuple<TextRange, int>> AfterReplaceStream = new Signal<JetTuple<TextRange, int>>("DocumentModelDocumentManagerEvents.AfterReplaceStream");
  }
}
