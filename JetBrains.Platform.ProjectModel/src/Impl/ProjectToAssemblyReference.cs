using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  /// <summary>
  /// A project's reference to an assembly, by name and optional hint path. It is valid while its
  /// project is.
  /// </summary>
  public class ProjectToAssemblyReference : ModuleToAssemblyReferenceBase, IProjectToAssemblyReference
  {
    [NotNull] private readonly IProject myProject;

    public ProjectToAssemblyReference([NotNull] IProject project, [NotNull] AssemblyReferenceTarget referenceTarget)
      : base(referenceTarget)
    {
      myProject = project;
      AliasList = string.Empty;
      CopyLocal = true;
    }

    /// <summary>
    /// A reference by assembly name only, without a hint path.
    /// </summary>
    [NotNull]
    public static ProjectToAssemblyReference CreateFromName([NotNull] IProject project, [NotNull] AssemblyNameInfo assemblyName)
    {
      return new ProjectToAssemblyReference(project, new AssemblyReferenceTarget(assemblyName, null));
    }

    /// <summary>
    /// A reference to the assembly file at the location, named as its metadata says, or after the
    /// file when it cannot be read (e.g. "Foo.dll" gives "Foo").
    /// </summary>
    [NotNull]
    public static ProjectToAssemblyReference CreateFromLocation([NotNull] IProject project, [NotNull] FileSystemPath location)
    {
      AssemblyNameInfo assemblyName = null;
      if (location.ExistsFile)
        assemblyName = location.GetAssemblyName();
      if (assemblyName == null)
        assemblyName = new AssemblyNameInfo(location.NameWithoutExtension);
      return new ProjectToAssemblyReference(project, new AssemblyReferenceTarget(assemblyName, location));
    }

    public bool CopyLocal { get; set; }

    public bool EmbedInteropTypes { get; set; }

    public string AliasList { get; set; }

    public override IModule OwnerModule
    {
      get { return myProject; }
    }

    public IProject GetProject()
    {
      return myProject;
    }

    public string GetPersistentID()
    {
      return ProjectUtil.GetPersistentID(this);
    }

    public override ISolution GetSolution()
    {
      return myProject.GetSolution();
    }

    public override void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectAssemblyReference(this);
    }

    public override bool IsValid()
    {
      return myProject.IsValid();
    }

    public override void AssertIsValid()
    {
    }

    /// <summary>
    /// The field order here must match <see cref="ReadReference"/>: target, CopyLocal,
    /// EmbedInteropTypes, alias list.
    /// </summary>
    public void WriteReference(BinaryWriter writer)
    {
      ReferenceTarget.WriteReferenceTarget(writer);
      writer.Write(CopyLocal);
      writer.Write(EmbedInteropTypes);
      writer.Write(AliasList ?? string.Empty);
    }

    [NotNull]
    public static ProjectToAssemblyReference ReadReference(BinaryReader reader, [NotNull] IProject project)
    {
      var target = AssemblyReferenceTarget.ReadAssemblyTarget(reader);
      var reference = new ProjectToAssemblyReference(project, target);
      reference.CopyLocal = reader.ReadBoolean();
      reference.EmbedInteropTypes = reader.ReadBoolean();
      reference.AliasList = reader.ReadString();
      return reference;
    }

    public override string ToString()
    {
      return string.Format("ProjectToAssembly: {0} -> {1}", myProject.Name, ReferenceTarget);
    }
  }
}
