/*
 * Abstract unit of work with a user-facing title: subclasses supply Description and do the work in
 * Do, reporting through the given progress indicator.
 */
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  public abstract class Job
  {
    /// <summary>
    /// The job's title (from user's viewpoint).
    /// </summary>
    [NotNull]
    public abstract string Description { get; }

    public abstract void Do([NotNull] IProgressIndicator progress);

    public void AssertValid()
    {
      if (Description == null)
        throw new System.InvalidOperationException("The job's Description must not be Null.");
    }

    public override string ToString()
    {
      // An empty Description prints as <UnnamedJob>; otherwise QuoteIfNeeded decides whether to
      // quote it.
      return Description.IsEmpty() ? "<UnnamedJob>" : Description.QuoteIfNeeded();
    }
  }
}
