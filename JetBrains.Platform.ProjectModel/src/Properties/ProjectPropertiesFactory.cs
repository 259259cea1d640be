/*
 * Lists the project properties factories the model knows, one per kind of properties the solution
 * cache can hold.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.Properties.Common;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Properties.JavaScriptMetroStyle;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.ProjectModel.Properties.WebSite;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// Knows the factories of every kind of project properties, so the solution cache can name the
  /// factory that reads each project's properties back.
  /// </summary>
  [ShellComponent]
  public class ProjectPropertiesFactory
  {
    [NotNull]
    public IEnumerable<IProjectPropertiesFactory> GetAllFactories()
    {
      // Each call builds a new array of new factory instances. Kinds without a factory class of
      // their own use the generic default factory, built with that properties type's FactoryGuid.
      // Adding a properties kind without adding its factory here leaves no factory for that kind
      // in this list.
      return new IProjectPropertiesFactory[]
        {
          new CSharpProjectPropertiesFactory(),
          new VBProjectPropertiesFactory(),
          new WebSiteProjectPropertiesFactory(),
          new UnknownProjectPropertiesFactory(),
          new DefaultProjectPropertiesFactory<UnsupportedProjectProperties>(UnsupportedProjectProperties.FactoryGuid),
          new DefaultProjectPropertiesFactory<JavaScriptMetroStyleProjectProperties>(JavaScriptMetroStyleProjectProperties.FactoryGuid),
          new DefaultProjectPropertiesFactory<SolutionProjectProperties>(SolutionProjectProperties.FactoryGuid),
          new DefaultProjectPropertiesFactory<MiscFilesProjectProperties>(MiscFilesProjectProperties.FactoryGuid),
        };
    }
  }
}
