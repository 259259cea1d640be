/*
 * Adds a validity assertion to project model elements.
 */
namespace JetBrains.ProjectModel
{
    using System.Diagnostics;
    using JetBrains.Util;

    public static class ProjectModelElementExtension
    {
        #region public

        /// <summary>
        /// Calls are kept only where JET_MODE_ASSERT is defined; the cast throws if the element
        /// does not implement IProjectModelElementInternal.
        /// </summary>
        [Conditional("JET_MODE_ASSERT")]
        public static void AssertIsValid(this IProjectModelElement element)
        {
            ((IProjectModelElementInternal)element).AssertIsValid();
        }

        #endregion public
    }
}
