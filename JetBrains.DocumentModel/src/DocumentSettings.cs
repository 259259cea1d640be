using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;

namespace JetBrains.DocumentModel
{
  /// <summary>
  /// Whether a file the program modifies (or makes writable for a modification) is opened in the
  /// editor. On by default: the component that reads it exists to open such files.
  /// </summary>
  [SettingsKey(typeof(EnvironmentSettings), "Document settings")]
  public class DocumentSettingsKey
  {
    [SettingsEntry(true, "Open a file in the editor when it is modified or made writable for a modification")]
    public readonly bool OpenDocumentAfterModification;
  }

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

    public bool GetOpenDocumentAfterModification([NotNull] IDataContext context)
    {
      if (context == null) throw new ArgumentNullException("context");
      return mySettingsStore.BindToContextTransient(ContextRange.Smart(context)).GetValue((DocumentSettingsKey key) => key.OpenDocumentAfterModification);
    }
  }
}
