using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;

namespace JetBrains.DocumentModel.CommandProcessing
{
  /// <summary>
  /// Keeps the add-in's undo history of document edits: for each document, the undo steps in the order they
  /// were made, each step with the command it was made in. A host with its own undo manager derives from this
  /// to record the steps there as well.
  /// </summary>
  public class DocumentCommandProcessor
  {
    [NotNull] private readonly ICommandProcessor myCommandProcessor;
    [NotNull] private readonly Dictionary<IDocument, List<KeyValuePair<Command, IUndoRedoHandler[]>>> myHistory =
      new Dictionary<IDocument, List<KeyValuePair<Command, IUndoRedoHandler[]>>>();

    public DocumentCommandProcessor([NotNull] ICommandProcessor commandProcessor)
    {
      if (commandProcessor == null) throw new ArgumentNullException("commandProcessor");
      myCommandProcessor = commandProcessor;
    }

    /// <summary>
    /// Records the (already done) steps as one undo step of the document, in the command now running.
    /// </summary>
    public virtual void AddUndoRedoHandlers([NotNull] IDocument document, [NotNull] IEnumerable<IUndoRedoHandler> handlers)
    {
      if (document == null) throw new ArgumentNullException("document");
      if (handlers == null) throw new ArgumentNullException("handlers");

      List<KeyValuePair<Command, IUndoRedoHandler[]>> steps;
      lock (myHistory)
      {
        if (!myHistory.TryGetValue(document, out steps))
          myHistory.Add(document, steps = new List<KeyValuePair<Command, IUndoRedoHandler[]>>());
        steps.Add(new KeyValuePair<Command, IUndoRedoHandler[]>(myCommandProcessor.CurrentCommand, handlers.ToArray()));
      }
    }
  }
}
