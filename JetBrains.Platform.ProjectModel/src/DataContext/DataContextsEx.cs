/*
 * Extension helpers that put project model elements into the PROJECT_MODEL_ELEMENTS array form.
 * One builds a deferred data-context factory; the others normalize a single element or an array,
 * with null standing for no selection.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.DataContext
{
  public static class DataContextsEx
  {
    /// <summary>
    /// Creates a data context containing specified instance of <see cref="IProjectModelElement"/> in <see cref="DataConstants.PROJECT_MODEL_ELEMENTS"/> data constant.
    /// </summary>
    [NotNull]
    public static Func<Lifetime, DataContexts, IDataContext> ToDataContext([NotNull] this IProjectModelElement proelem)
    {
      if (proelem == null) throw new ArgumentNullException("proelem");

      // The element is captured, and a context is only created when the caller invokes the
      // delegate with a lifetime and the contexts.
      return (lifetime, contexts) => contexts.CreateWithDataRules(lifetime, DataRules.AddRule("ContextCreatedFromThis", DataConstants.PROJECT_MODEL_ELEMENTS, new[] { proelem }));
    }

    [CanBeNull]
    public static IProjectModelElement[] ToProjectModelElementsDataConstant([CanBeNull] this IProjectModelElement proelem)
    {
      return proelem==null ? null : new[] { proelem };
    }

    [CanBeNull]
    public static IProjectModelElement[] ToProjectModelElementsDataConstant([CanBeNull] this IProjectModelElement[] proelem)
    {
      // An empty array or an all-null array such as [null, null] becomes null. [a, null, b]
      // becomes a new [a, b], and an array without nulls is returned as the same instance.
      if (proelem==null) return null;
      if (proelem.IsEmpty()) return null;
      var countNull = proelem.Count(delem => delem==null);
      if (countNull > 0)
      {
        if (countNull >= proelem.Length)
          return null;
        return proelem.WhereNotNull().ToArray();
      }
      return proelem;
    }
  }
}
