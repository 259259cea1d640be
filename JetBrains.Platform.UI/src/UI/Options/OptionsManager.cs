/*
 * Gives shell components one entry point for options pages. It forwards page listing and
 * registration to IOptionPagesList, builds an OptionPagesTree from the current page list, and
 * opens the Options dialog through OptionsDialogOwner, either modally or non-modally.
 */
namespace JetBrains.UI.Options
{
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using DataFlow;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.Components;
  using JetBrains.Application.Settings;
  using JetBrains.UI.Application;
  using static JetBrains.UI.Application.WindowUtil;
  using JetBrains.Util;
  using Threading;

  [ShellComponent]
  public class OptionsManager
  {
    #region Fields

    private readonly IOptionPagesList myOptionPagesList;
    private readonly OptionsDialogOwner myOptionsDialogOwner;

    private readonly ISettingsStore mySettingsStore;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// The page list and the dialog owner are checked for null; settingsStore is stored without a
    /// check.
    /// </summary>
    public OptionsManager([NotNull] IOptionPagesList optionPagesList, [NotNull] OptionsDialogOwner optionsDialogOwner, ISettingsStore settingsStore)
    {
      if (optionPagesList == null)
     {
        throw new System.ArgumentNullException("optionPagesList");
      }
      if (optionsDialogOwner == null)
    {
        throw new System.ArgumentNullException("optionsDialogOwner");
      }

      this.myOptionPagesList = optionPagesList;
      this.myOptionsDialogOwner = optionsDialogOwner;
      this.mySettingsStore = settingsStore;
    }

    #endregion

    #region Public Methods and Operators

    /// <summary>
    ///   Returns all options pages from all components.
    /// </summary>
    [NotNull]
    public ICollection<OptionsPageEntity> GetOptionPages()
      => this.myOptionPagesList.GetOptionPages();

    /// <summary>
    /// Adds custom options page.
    /// </summary>
    /// <param name="lifetime">Options dialog lifetime.</param>
    /// <param name="typePage">Page type.</param>
    /// <param name="attribute">Page attribute.</param>
    public void AddOptionsPage([NotNull]Lifetime lifetime, [NotNull]System.Type typePage, [NotNull]OptionsPageAttribute attribute)
    {
      // The lifetime is passed through unchanged, so the page list decides how long the page stays
      // registered.
      this.myOptionPagesList.AddOptionsPage(lifetime, typePage, attribute);
    }

    /// <summary>
    ///   Constructs the tree of option pages descriptors.
    /// </summary>
    [NotNull]
    public OptionPagesTree CreateOptionPagesTree()
      => new OptionPagesTree(this.myOptionPagesList.GetOptionPages());

    /// <summary>
    ///   Shows the Options dialog modal.
    /// </summary>
    /// <param name="pageId"> The Type menu item.  </param>
    [Guard(Rgc.Guarded)]
    public void ShowOptionsModal([NotNull] string pageId = null)
    {
      // No layer is passed, so the dialog selects pageId, or the saved page when pageId is null,
      // and keeps its default layer.
      this.myOptionsDialogOwner.Show(Modality.Modal, pageId);
    }

    [Guard(Rgc.Invariant)]
    public void BeginShowOptions([NotNull] string pageId = null)
    {
      // Same as ShowOptionsModal but requests a non-modal window, so the call can return before
      // the dialog closes.
      this.myOptionsDialogOwner.Show(Modality.Nonmodal, pageId);
    }

    #endregion
  }
}
