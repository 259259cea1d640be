/*
 * Shortcut extensions that route pointer resolution, persistent-id lookup and pointer creation
 * through the pointer manager instance belonging to a solution.
 */
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  public static class ProjectModelElementPointerExtensions
  {

    [CanBeNull]
    public static IProjectModelElement GetValidProjectElement([CanBeNull] this IProjectModelElementPointer pointer, ISolution solution)
    {
      // Resolution goes through the manager of the given solution, not one derived from the
      // pointer.
      return ProjectModelElementPointerManager.GetInstance(solution).GetValidProjectModelElement(pointer);
    }

    public static string GetPersistentId([CanBeNull] this IProjectModelElementPointer pointer, ISolution solution)
    {
      return ProjectModelElementPointerManager.GetInstance(solution).GetPersistentId(pointer);
    }

    [NotNull]
    public static IProjectModelElementPointer CreatePointer([NotNull] this IProjectModelElement element)
    {
        // The solution is taken from the element itself, so callers need not pass one.
        var solution = element.GetSolution();
        return ProjectModelElementPointerManager.GetInstance(solution).CreatePointer(element);
    }
  }
}
