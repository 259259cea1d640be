using System;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// Attribute to register implementations <see cref="IProjectModelElementPresenter"/> in Platform
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  [BaseTypeRequired(typeof(IProjectModelElementPresenter))]
  [MeansImplicitUse]
  public class ProjectModelElementPresenterAttribute : ShellComponentAttribute
  {
    /// <summary>
    /// Compared as a double, so any fractional value can place a presenter between two others.
    /// </summary>
    private readonly double myPriority;
    /// <param name="priority">Priority determines what presenter will be selected if project model element is insteance of several implementations </param>
    public ProjectModelElementPresenterAttribute(double priority)
    {
      myPriority = priority;
    }

    public double Priority { get { return myPriority; } }
  }
}
