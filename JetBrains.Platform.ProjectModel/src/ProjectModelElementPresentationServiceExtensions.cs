/*
 * Lets callers ask for a project model element's icon as an extension method on the element; the
 * call just forwards the element to the presentation service.
 */
#region
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.Util;

#endregion
namespace JetBrains.ProjectModel
{
    public static class ProjectModelElementPresentationServiceExtensions
    {
        [NotNull]
        public static IconId GetIcon([NotNull] this IProjectModelElement projectModelElement, [NotNull] ProjectModelElementPresentationService projectModelElementPresentationService)
        {
            return projectModelElementPresentationService.GetIcon(projectModelElement);
        }
    }
}
