/*
 * Answers whether a file the program modifies should be opened in the editor, by reading that
 * setting from the shell's settings store bound to the caller's data context.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.DataFlow;

namespace JetBrains.DocumentModel
{
  /// <summary>Reads the document settings in a given context.</summary>
  [ShellComponent]
  public class DocumentSettings
  {
    [NotNull] private readonly ISettingsStore mySettingsStore;

    public DocumentSettings([NotNull] ISettingsStore settingsStore)
    {
      if (settingsStore == null) throw new ArgumentNullException("settingsStore");
      mySettingsStore = settingsStore;
    }

    public bool GetOpenDocumentAfterModification([NotNull] Func<Lifetime, DataContexts, IDataContext> context)
    {
      if (context == null) throw new ArgumentNullException("context");
      // The key declares true as its default, so the answer is true unless some settings layer in
      // this context turns it off.
      return mySettingsStore.BindToContextTransient(ContextRange.Smart(context)).GetValue((DocumentSettingsKey key) => key.OpenDocumentAfterModification);
    }
  }
}
