/*
 * Writes a project file back to disk after its XML has been changed in memory. For the given
 * lifetime it registers as an in-memory tracker, and as a change provider that depends on the
 * solution manager. SaveFile acts only when the file is the project's own project file. It saves
 * the XmlDocument stored on the project under ProjectUtil.XmlElementKey as UTF-8 text, with no XML
 * declaration.
 */
using System.Text;
using System.Xml;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  [ShellComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.STANDALONE | ProgramConfigurations.COMMAND_LINE)]
  public class SaveProjectFileAfterInMemoryChange : IInMemoryFileChangeTracker, IChangeProvider
  {
    private readonly SolutionManagerImpl mySolutionManagerImpl;
    private readonly IShellLocks myLocks;

    public SaveProjectFileAfterInMemoryChange(IShellLocks locks, Lifetime lifetime, ChangeManager changeManager,
      IInMemoryChangeManager inMemoryChangeManager, SolutionManagerImpl solutionManagerImpl)
    {
      myLocks = locks;
      mySolutionManagerImpl = solutionManagerImpl;

      changeManager.RegisterChangeProvider(lifetime, this);
      inMemoryChangeManager.RegisterInMemoryTracker(lifetime, this);
      // Declares this provider's dependency on the solution manager, whose change Execute then
      // returns.
      changeManager.AddDependency(lifetime, this, solutionManagerImpl);
    }

    public void SaveFile(IProjectFile file)
    {
      IProject project = file.GetProject();
      if (project != null && ReferenceEquals(project.ProjectFile, file))
        SaveProjectFile(project);
    }

    /// <summary>
    /// The document is serialized into a string first. The file stream is then opened under the
    /// write lock only to write text that is already complete.
    /// </summary>
    private void SaveProjectFile(IProject project)
    {
      var stringBuilder = new StringBuilder();
      var xmlDocument = (XmlDocument)project.GetData(ProjectUtil.XmlElementKey);
      
      using (var xmlWriter = XmlWriter.Create(stringBuilder, new XmlWriterSettings
      {
        OmitXmlDeclaration = true,
      }))
        xmlDocument.Save(xmlWriter);

      SaveProjectFile(project.ProjectFile, stringBuilder.ToString(), Encoding.UTF8);
    }

    private void SaveProjectFile(IProjectFile projectFile, string text, Encoding encoding)
    {
      using (myLocks.UsingWriteLock())
      {
        // Disposing the StreamWriter also closes the stream returned by CreateWriteStream.
        using (var writer = new System.IO.StreamWriter(projectFile.CreateWriteStream(), encoding))
          writer.Write(text);
      }
    }

    /// <summary>
    /// The solution manager's change is passed through unchanged as this provider's result.
    /// </summary>
    public object Execute(IChangeMap changeMap)
    {
      return changeMap.GetChange(mySolutionManagerImpl);
    }
  }
}
