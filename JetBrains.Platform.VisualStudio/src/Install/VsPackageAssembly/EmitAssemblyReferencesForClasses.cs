/*
 * Works out which assembly references the generated package project needs and exposes them as
 * MSBuild Reference items. The constructor gathers the CodeDOM classes from every IEmitSourceFiles
 * emitter and collects the type names they use. It keeps each assembly loaded in this process that
 * defines one of those names, then converts each one into an item. The item list is built once in
 * the constructor and returned unchanged by CommitToMsbuildItems.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  [VsPackageAssemblyEmitterComponent]
  public partial class EmitAssemblyReferencesForClasses : IEmitMsbuildItems
  {
    /// <summary>
    /// Pairs an assembly's name with the file it was loaded from; both are required.
    /// </summary>
    public class AssemblyWithHintPath
    {
      [NotNull]
      public readonly FileSystemPath HintPath;

      [NotNull]
      public readonly AssemblyNameInfo Name;

      public AssemblyWithHintPath([NotNull] AssemblyNameInfo name, [NotNull] FileSystemPath hintPath)
      {
        if (name == null)
          throw new ArgumentNullException("name");
        if (hintPath == null)
          throw new ArgumentNullException("hintPath");
        Name = name;
        HintPath = hintPath;
      }

      [NotNull]
      public static AssemblyWithHintPath FromAssembly([NotNull] System.Reflection.Assembly ass)
      {
        if (ass == null)
          throw new ArgumentNullException("ass");
        return new AssemblyWithHintPath(ass.GetNameInfo(), ass.GetPath());
      }

      [NotNull]
      public static AssemblyWithHintPath FromType([NotNull] Type type)
      {
        if (type == null)
          throw new ArgumentNullException("type");
        // A type resolves to its defining assembly, so two types from the same assembly give equal
        // name and path pairs.
        return FromAssembly(type.Assembly);
      }
    }

    private static readonly string ItemReference = "Reference";
    private static readonly string MetaHintPath = "HintPath";
    private readonly IList<MsbuildItem> myMsbuildItems;

    public EmitAssemblyReferencesForClasses(IEnumerable<IEmitSourceFiles> emitterscode)
    {
      var assembliesWithHintPaths = CollectReferencedAssemblies(from emitter in emitterscode
                                                                from classes in emitter.CommitToSourceFiles()
                                                                select classes);
      myMsbuildItems = ConverToItems(assembliesWithHintPaths);
    }

    /// <summary>
    /// The assemblies loaded into this process that define the types the classes refer to, each once, with the files
    /// they were loaded from; names that no loaded assembly defines (such as the emitted classes themselves) are skipped.
    /// </summary>
    [NotNull]
    private static IList<AssemblyWithHintPath> CollectReferencedAssemblies([NotNull] IEnumerable<CodeTypeDeclaration> classes)
    {
      // The HashSet removes duplicate names, so a type used by many classes is checked against
      // each assembly only once.
      var typeNames = new HashSet<string>(classes.SelectMany(CodeDomEx.CodeDomWalker.GetTypes));
      return AppDomain.CurrentDomain.GetAssemblies()
        .Where(assembly => !assembly.IsDynamic && typeNames.Any(name => assembly.GetType(name, false) != null))
        .Select(AssemblyWithHintPath.FromAssembly)
        .ToList();
    }

    private static IList<MsbuildItem> ConverToItems(IEnumerable<AssemblyWithHintPath> references)
    {
      var list = new List<MsbuildItem>();
      // convert result to Msbuild items
      var sVsPath = new FileSystemPath(Environment.SystemDirectory).Directory;
      foreach (var assembly in references)
      {
        // The item is named by the assembly's simple name only, so the build resolves it by name
        // unless a hint path is added.
        var item = new MsbuildItem(ItemReference, assembly.Name.Name);
        // Assemblies under the Windows folder, such as those from the framework directories, get
        // no HintPath. Every other assembly is pinned to the full path it was loaded from.
        if (!sVsPath.IsPrefixOf(assembly.HintPath))
          item.Metadata.Add(MetaHintPath, assembly.HintPath.FullPath);
        list.Add(item);
      }

      return list;
    }

    IEnumerable<MsbuildItem> IEmitMsbuildItems.CommitToMsbuildItems()
    {
      return myMsbuildItems;
    }
  }
}
