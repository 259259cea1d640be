using JetBrains.Application.Settings;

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
}
