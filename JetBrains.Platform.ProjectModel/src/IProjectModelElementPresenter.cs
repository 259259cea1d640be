/*
 * Supplies an icon and a presentable location for a model element; either may be null.
 */
using JetBrains.Annotations;
using JetBrains.UI.Icons;

namespace JetBrains.ProjectModel {
  public interface IProjectModelElementPresenter {
    [CanBeNull]
    IconId GetIcon([NotNull] IProjectModelElement projectModelElement);

    [CanBeNull]
    string GetPresentableLocation([NotNull] IProjectModelElement projectModelElement);
  }
}
