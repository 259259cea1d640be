/*
 * Exposes icons compiled into one shared XAML resource as nested classes. Each of the 13 classes
 * carries a CompiledIconClass attribute and a static Id built from the same three arguments: the
 * resource path, a number and the class's own name. The numbers run from 0 to 12 with none
 * repeated, so each class names a distinct entry in that resource.
 */
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.Theming;

namespace JetBrains.ProjectModel.Resources
{
  public sealed class ProjectModelThemedIcons
  {
    /// <summary>
    /// Assembly uses entry 2; its attribute and its Id must carry identical arguments, or the two
    /// would name different entries.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 2, "Assembly")]
    public sealed class Assembly : CompiledIconClass
    {
      /// <summary>
      /// Built when the nested class is first used, from the same path, entry number and name as
      /// the attribute above.
      /// </summary>
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 2, "Assembly");
    }

    /// <summary>
    /// AssemblyReference uses entry 6 and is a separate class from Assembly; the last argument
    /// matches the class name exactly.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 6, "AssemblyReference")]
    public sealed class AssemblyReference : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 6, "AssemblyReference");
    }

    /// <summary>
    /// CsharpProj (entry 8) and CsharpProject (entry 1) are distinct classes naming distinct
    /// entries, so using one in place of the other yields a different icon.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 8, "CsharpProj")]
    public sealed class CsharpProj : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 8, "CsharpProj");
    }

    /// <summary>
    /// CsharpProject uses entry 1; its Id repeats the attribute arguments unchanged.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 1, "CsharpProject")]
    public sealed class CsharpProject : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 1, "CsharpProject");
    }

    /// <summary>
    /// Referenced from outside as ProjectModelThemedIcons.Directory, which keeps it apart from
    /// System.IO.Directory in calling code.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 4, "Directory")]
    public sealed class Directory : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 4, "Directory");
    }

    /// <summary>
    /// LayerSolutionPersonal holds the highest entry number in this class, 12.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 12, "LayerSolutionPersonal")]
    public sealed class LayerSolutionPersonal : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 12, "LayerSolutionPersonal");
    }

    /// <summary>
    /// LayerSolutionShared uses entry 9, separate from its personal counterpart above.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 9, "LayerSolutionShared")]
    public sealed class LayerSolutionShared : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 9, "LayerSolutionShared");
    }

    /// <summary>
    /// MissingFile uses entry 7; like every class here, it is sealed and adds nothing beyond its
    /// Id.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 7, "MissingFile")]
    public sealed class MissingFile : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 7, "MissingFile");
    }

    /// <summary>
    /// SdkModule uses entry 3.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 3, "SdkModule")]
    public sealed class SdkModule : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 3, "SdkModule");
    }

    /// <summary>
    /// SolutionFolder uses entry 5, a different entry from Directory's 4.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 5, "SolutionFolder")]
    public sealed class SolutionFolder : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 5, "SolutionFolder");
    }

    /// <summary>
    /// Unknown uses entry 10.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 10, "Unknown")]
    public sealed class Unknown : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 10, "Unknown");
    }

    /// <summary>
    /// VbasicProj holds the lowest entry number, 0.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 0, "VbasicProj")]
    public sealed class VbasicProj : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 0, "VbasicProj");
    }

    /// <summary>
    /// VbasicProject uses entry 11; a new icon added here would follow the same pattern with a
    /// number not used above.
    /// </summary>
    [CompiledIconClass("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 11, "VbasicProject")]
    public sealed class VbasicProject : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.ProjectModel;component/Resources/ProjectModel.ThemedIcons/ThemedIcons.ProjectModel.Generated.Xaml", 11, "VbasicProject");
    }
  }
}
