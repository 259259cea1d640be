namespace JetBrains.UI.Options
{
  using System;
  using JetBrains.Application.Settings;
  using JetBrains.UI.Settings;

  [SettingsKey(typeof (DialogWindowsSettings), "Options dialog settings")]
  public class OptionsDialogSettings
  {
    #region Constructors and Destructors

    public OptionsDialogSettings()
    {
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Default position is at the origin with a 1024 by 768 size.
    /// </summary>
    [SettingsEntry("[0,0](1024,768)", "MRU dialog position.")]
    public OwnedDialogPosition Position;

    /// <summary>Gets or sets the width of the options tree.
    /// </summary>
    /// <value>The width of the options tree.</value>
    [SettingsEntry(200, "Tree width")]
    public Int32 OptionsTreeWidth;

    /// <summary>Gets or sets the id of the selected page.
    /// </summary>
    /// <value>The id of the selected page.</value>
    [SettingsEntry("Root", "MRU selected page.")]
    public String SelectedPageId;

    #endregion
  }
}
