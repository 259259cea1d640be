using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Resources;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [ShellComponent]
  public class ProjectModelElementPresentationService
  {
    private readonly IEnumerable<IProjectModelElementPresenter> myPresenters;
    	
    public ProjectModelElementPresentationService(Lifetime lifetime, IViewable<IProjectModelElementPresenter> presenters)
    {
      // Comparison is right against left, so higher Priority sorts first; the live ordered view
      // follows presenters added or removed during the lifetime.
      myPresenters = presenters.ToLiveOrderedEnumerable(lifetime, (ProjectModelElementPresenterAttribute left, ProjectModelElementPresenterAttribute right) => right.Priority.CompareTo(left.Priority));		
    }
  
    /// <summary>
    /// Get icon for element.  
    /// Gets icon from presenter with highest piority.
    /// If there are no presenters - returns null.
    /// </summary>
    /// <param name="projectModelElement">Element, which icon should be gotten.</param>
    /// <returns>Element icon or null if there is no matching presenter.</returns>
    [NotNull]
    public IconId GetIcon([NotNull] IProjectModelElement projectModelElement)
    {
      if (projectModelElement == null) throw new ArgumentNullException("projectModelElement");
      // The first non-null icon in priority order wins; with no answering presenter the invalid
      // icon is returned, never null, despite the summary.
      return myPresenters.SelectNotNull(instance => instance.GetIcon(projectModelElement)).FirstOrDefault(SpecialThemedIcons.InvalidIcon.Id);
    }

    /// <summary>
    /// Get element's presentable location in the hierarchy. Top-level will be the first.
    /// Gets location from presenter with highest piority.
    /// </summary>
    /// <param name="projectModelElement"></param>
    /// <returns>Location, or "!!!NON-PRESENTED-LOCATION!!!" if there is no matching presenter.</returns>
    [NotNull]
    public string GetPresentableLocation([NotNull] IProjectModelElement projectModelElement)
    {
      if (projectModelElement == null) throw new ArgumentNullException("projectModelElement");
      // Presenters returning null are skipped, so a lower-priority presenter may answer; the
      // sentinel string keeps the result non-null.
      return myPresenters.SelectNotNull(instance => instance.GetPresentableLocation(projectModelElement)).FirstOrDefault("!!!NON-PRESENTED-LOCATION!!!");
    }
  }
}
