using JetBrains.Application.DataContext;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.ProjectModel.model2.References;

namespace JetBrains.ProjectModel.DataContext
{
  /// <summary>
  /// Keys under which the project-model selection is published in a data context; the string names
  /// must stay unique per constant.
  /// </summary>
  public static class DataConstants
  {
    /// <summary> Current solution instance within data context </summary>
    public static readonly DataConstant<ISolution> SOLUTION = new DataConstant<ISolution>("Solution");

    /// <summary> Current project model element instance within data context </summary>
    public static readonly DataConstant<IProjectModelElement> PROJECT_MODEL_ELEMENT = new DataConstant<IProjectModelElement>("ProjectModelElement");

    /// <summary> Current project model elements selection within data context </summary>
    public static readonly DataConstant<IProjectModelElement[]> PROJECT_MODEL_ELEMENTS = new DataConstant<IProjectModelElement[]>("ProjectModelElements");

    /// <summary> Current references folder instance within data context </summary>
    public static readonly DataConstant<ReferencesFolder> REFERENCES_FOLDER = new DataConstant<ReferencesFolder>("ReferencesFolder");

    /// <summary> Current <see cref="IProject"/> instance within data context </summary>
    public static readonly DataConstant<IProject> Project = new DataConstant<IProject>("Project");
  }
}
