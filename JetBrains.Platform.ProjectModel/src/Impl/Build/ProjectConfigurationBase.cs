/*
 * Keeps a configuration's name, its output path and its owning project, and lets subclasses
 * announce property changes. OnPropertyChange publishes a properties change for the owning project
 * only when DoRaiseEvents is on and Project is set. WriteConfiguration and ReadConfiguration
 * stream the name and output path, and subclasses extend them by calling these first.
 */
using System.IO;
using JetBrains.Application.Configuration;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.ProjectModel.Impl.Build
{
  public abstract class ProjectConfigurationBase : UserDataHolder, IProjectConfiguration
  {
    /// <summary>
    /// False by default, so changes made before it is switched on are not published.
    /// </summary>
    public bool DoRaiseEvents { private get; set; }

    [XmlExternalizable(null)]
    string myName;

    [XmlExternalizable(null)]
    string myRelativePath;


    protected void OnPropertyChange()
    {
      if (DoRaiseEvents)
      {
        if (Project != null)
        {
          var solution = Project.GetSolution();
          // Sends one PROPERTIES change for the whole project, with an empty list of child
          // changes, to the solution's batch change manager.
          ProjectModelChangeUtil.OnChange(
            solution.BatchChangeManager,
            new ProjectItemChange(EmptyList<ProjectModelChange>.InstanceList, Project, Project.ParentFolder, ProjectModelChangeType.PROPERTIES, Project.Location, Project.GetPersistentID())
            );
        }
      }
    }

    public string Name { get { return myName; } set { myName = value; } }

    public FileSystemPath OutputDirectory
    {
      get { return GetOutputDirectory(Project.Location); }
    }

    public virtual FileSystemPath GetOutputDirectory(FileSystemPath projectLocation)
    {
      // A null path means no output directory was set, and Empty is returned. An absolute path is
      // returned unchanged. Otherwise the path is taken relative to projectLocation, so
      // "bin\Debug" becomes projectLocation combined with bin\Debug.
      if (myRelativePath == null) return FileSystemPath.Empty;

      FileSystemPath path = FileSystemPath.TryParse(myRelativePath);

      if (path.IsAbsolute)
        return path;

      return projectLocation.Combine(myRelativePath);
    }

    public void SetOutputDirectory(string relativePath)
    {
      if (myRelativePath != relativePath)
      {
        myRelativePath = relativePath;
        OnPropertyChange();
      }
    }

    #region Implementation of IProjectConfiguration

    public IProject Project { get; set; }

    #endregion

    #region XmlSerializable

    public virtual void WriteConfiguration(BinaryWriter writer)
    {
      writer.Write(myName);
      // myRelativePath may be null, meaning no output directory, so it is written as a nullable
      // string, whereas the name uses plain Write.
      writer.WriteNullableString(myRelativePath);
    }

    public virtual void ReadConfiguration(BinaryReader reader)
    {
      myName = reader.ReadString();
      myRelativePath = reader.ReadNullableString();
    }

    #endregion

    #region Implementation of IProjectConfiguration

    public virtual bool UpdateFrom(IProjectConfiguration configuration)
    {
      var projectConfiguration = configuration as ProjectConfigurationBase;
      if (projectConfiguration == null)
        return false;

      Name = projectConfiguration.Name;

      // Assigned directly, so this copy publishes no change, unlike SetOutputDirectory.
      myRelativePath = projectConfiguration.myRelativePath;
      return true;
    }

    #endregion
  }
}
