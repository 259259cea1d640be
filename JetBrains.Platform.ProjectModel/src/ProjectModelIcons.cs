/*
 * Shell-wide component that maps each kind of project model element to the id of its themed icon
 * from ProjectModelThemedIcons. Every property is virtual, so a derived component can supply other
 * icons while callers keep asking this one type. No state is kept, and each getter returns the id
 * of a fixed themed icon on every call.
 */
#region
using JetBrains.Application;
using JetBrains.ProjectModel.Resources;
using JetBrains.UI.Icons;

#endregion

namespace JetBrains.ProjectModel
{
    [ShellComponent]
    public class ProjectModelIcons
    {
        public virtual IconId DirectoryIcon
        {
            get { return ProjectModelThemedIcons.Directory.Id; }
        }

        public virtual IconId SdkModuleIcon
        {
            get { return ProjectModelThemedIcons.SdkModule.Id; }
        }

        public virtual IconId AssemblyIcon
        {
            get { return ProjectModelThemedIcons.Assembly.Id; }
        }

        public virtual IconId AssemblyReferenceIcon
        {
            get { return ProjectModelThemedIcons.AssemblyReference.Id; }
        }

        public virtual IconId CSharpProjectIcon
        {
            get { return ProjectModelThemedIcons.CsharpProj.Id; }
        }

        public virtual IconId MissingFileIcon
        {
            get { return ProjectModelThemedIcons.MissingFile.Id; }
        }

        public virtual IconId SolutionFolderIcon
        {
            get { return ProjectModelThemedIcons.SolutionFolder.Id; }
        }

        public virtual IconId VisualBasicProjectIcon
        {
            get { return ProjectModelThemedIcons.VbasicProj.Id; }
        }

        public virtual IconId UnknownIcon
        {
            get { return ProjectModelThemedIcons.Unknown.Id; }
        }
    }
}
