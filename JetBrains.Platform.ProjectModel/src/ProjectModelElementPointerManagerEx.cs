namespace JetBrains.ProjectModel
{
  using System.Collections.Generic;

  /// <summary>
  /// Provides extension methods for <see cref="ProjectModelElementPointerManager"/>.
  /// </summary>
  public static class ProjectModelElementPointerManagerEx
  {
    /// <summary>
    /// Creates a pointer to the specified element and gets all pointers to the same element.
    /// </summary>
    /// <param name="manager">The project model element pointer manager.</param>
    /// <param name="element">The element.</param>
    /// <returns>All pointers to the same element. (Can contain the input parameters as well..)</returns>
    public static IList<IProjectModelElementPointer> GetAllPointersToTheSameElement(
      [JetBrains.Annotations.NotNull] this ProjectModelElementPointerManager manager,
      [JetBrains.Annotations.NotNull] IProjectModelElement element)
    {
      // A new pointer is created only as a lookup key, so the returned list may include it.
      var pointer = manager.CreatePointer(element);
      // Delegates to the manager overload that takes a pointer.
      return manager.GetAllPointersToTheSameElement(pointer);
    }

    /// <summary>
    /// Creates a pointer to the element with the specified persistent ID and gets all pointers to the same element.
    /// </summary>
    /// <param name="manager">The project model element pointer manager.</param>
    /// <param name="persistentId">The element's persistent id.</param>
    /// <returns>All pointers to the same element. (Can contain the input parameters as well..)</returns>
    public static IList<IProjectModelElementPointer> GetAllPointersToTheSameElement(
      [JetBrains.Annotations.NotNull] this ProjectModelElementPointerManager manager,
      [JetBrains.Annotations.NotNull] string persistentId)
    {
      // Same as the element overload but starts from a persistent id, so it works without the
      // element in hand; the created pointer may be in the result.
      var pointer = manager.CreatePointer(persistentId);
      return manager.GetAllPointersToTheSameElement(pointer);
    }
  }
}
