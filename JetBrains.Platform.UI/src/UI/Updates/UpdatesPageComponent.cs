/*
 * Registers the Updates options page with the shell only while IsEnabled is true and the updates
 * manager has at least one category. The two conditions are combined into one property, and each
 * period in which it is true supplies the lifetime passed to AddOptionsPage.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Options;

namespace JetBrains.UI.Updates
{
  [ShellComponent]
  public class UpdatesPageComponent
  {
    [NotNull]
    public readonly IProperty<bool> IsEnabled;

    public UpdatesPageComponent([NotNull] Lifetime lifetime, [NotNull] IOptionPagesList optionPagesList, [NotNull] UpdatesManager updatesManager)
    {
      if (lifetime == null)
      {
        throw new System.ArgumentNullException("lifetime");
      }
      if (optionPagesList == null)
      {
        throw new System.ArgumentNullException("optionPagesList");
      }
      if (updatesManager == null)
      {
        throw new System.ArgumentNullException("updatesManager");
      }

      // Created true, so the page appears as soon as a category exists unless IsEnabled is set to
      // false.
      this.IsEnabled = new Property<bool>(lifetime, "UpdatesPageComponent.IsEnabled", true).EnsureThisThread();

      var catsNotEmpty = updatesManager.Categories.CreateIsNotEmpty(lifetime);
      var shouldAddPage = PropertyBinding.CreateAnd(lifetime, this.IsEnabled, catsNotEmpty);
      shouldAddPage.WhenTrue(lifetime, lifetimeShouldAddPage =>
                                       optionPagesList.AddOptionsPage(lifetimeShouldAddPage,
                                                                      typeof(UpdatesPage),
                                                                      UpdatesPage.OptionsPageAttribute));
    }
  }
}
