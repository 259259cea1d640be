/*
 * Declares the abstract editor service a solution exposes for opening project files or file-system
 * paths in text controls, checking whether a project file is open, finding its control and closing
 * one; GetInstance fetches the implementation from the solution's components.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.Util;

namespace JetBrains.IDE
{
  public abstract class EditorManager
  {
    [CanBeNull]
    public abstract ITextControl OpenProjectFile([NotNull] IProjectFile projectFile, bool activate, TabOptions tabOptions = TabOptions.Default);

    [CanBeNull]
    public abstract ITextControl OpenProjectFile([NotNull] IProjectFile projectFile, bool activate, FileView fileViewPrimary, TabOptions tabOptions = TabOptions.Default);

    /// <summary>
    /// Unlike the two project-file overloads, tabOptions has no default here.
    /// </summary>
    [CanBeNull]
    public abstract ITextControl OpenFile([NotNull] FileSystemPath fileName, bool activate, TabOptions tabOptions);



    public abstract bool IsOpenedInTextControl([NotNull] IProjectFile file);

    public abstract void CloseTextControl([NotNull] ITextControl textControl);

    [CanBeNull]
    public abstract ITextControl TryGetTextControl([NotNull] IProjectFile file);

    public static EditorManager GetInstance(ISolution solution)
    {
      return solution.GetComponent<EditorManager>();
    }
  }
}
