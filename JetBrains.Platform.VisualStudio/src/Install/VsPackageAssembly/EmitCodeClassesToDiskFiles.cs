/*
 * Writes each CodeDOM class from the IEmitSourceFiles emitters as C# source to its own file in the
 * emit output folder. Each class is placed under the package class namespace. Every file becomes
 * an MSBuild Compile item with a path relative to that folder and AutoGen set to True. The files
 * are written in the constructor while the results are enumerated, and CommitToMsbuildItems
 * returns the stored items.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  [VsPackageAssemblyEmitterComponent]
  public class EmitCodeClassesToDiskFiles : IEmitMsbuildItems
  {
    private static readonly string ItemCompile = "Compile";
    private static readonly string MetaAutoGen = "AutoGen";
    
    private readonly IList<MsbuildItem> myDiskFiles;

    public EmitCodeClassesToDiskFiles(IEnumerable<IEmitSourceFiles> emitterscode, VsPackageAssemblyEmitterParameters parameters, VsPackageClassEmitter.PackageInfo packageinfo)
    {
      myDiskFiles = new List<MsbuildItem>();

      Logger.LogMessage("Writing CodeDOM classes to disk source code files.");
      var diskfiles = WriteCodefilesToDisk(from emitter in emitterscode
                                           from classes in emitter.CommitToSourceFiles()
                                           select classes, parameters.EmitOutputFolder, packageinfo.PackageClass_Namespace);
      // Enumerating the lazy sequence from WriteCodefilesToDisk here is what writes the files to
      // disk.
      myDiskFiles.AddRange(from path in diskfiles
                           select new MsbuildItem(ItemCompile, path.ConvertToRelativePath(parameters.EmitOutputFolder).FullPath, new Dictionary<string, string> {{MetaAutoGen, bool.TrueString}}));
    }

    private static string MakeFileName(CodeTypeDeclaration codetype)
    {
      if (StringUtil.IsEmpty(codetype.Name))
        throw new InvalidOperationException("Missing code type name.");
      // The type parameter count goes into the name, so a generic Foo with two parameters becomes
      // "Foo!2.cs". It cannot then overwrite a plain Foo.cs.
      if (codetype.TypeParameters.Count > 0)
        return codetype.Name + "!" + codetype.TypeParameters.Count.ToString(CultureInfo.InvariantCulture) + ".cs";
      return codetype.Name + ".cs";
    }

    private static IEnumerable<FileSystemPath> WriteCodefilesToDisk(IEnumerable<CodeTypeDeclaration> codefiles, FileSystemPath pathFolder, string sNamespace)
    {
      // This is an iterator, so each file is written only when the caller asks for the next path.
      // FileMode.Create overwrites a file left from an earlier run.
      foreach (var codetype in codefiles)
      {
        var path = pathFolder.Combine(MakeFileName(codetype));
        // The language is chosen from the ".cs" extension, which picks the C# provider.
        using (var generator = CodeDomProvider.CreateProvider(CodeDomProvider.GetLanguageFromExtension(path.ExtensionWithDot)))
        {
          using (var stream = path.OpenStream(FileMode.Create))
          {
            using (var sw = new StreamWriter(stream))
            {
              var codegen = generator.CreateGenerator(sw);
              // Each type gets its own compile unit and namespace, so every file is a complete
              // source file.
              var codeunit = new CodeCompileUnit {Namespaces = {new CodeNamespace(sNamespace) {Types = {codetype}}}};
              codegen.GenerateCodeFromCompileUnit(codeunit, sw, new CodeGeneratorOptions {BlankLinesBetweenMembers = true, BracingStyle = "C", ElseOnClosing = false, IndentString = "\t", VerbatimOrder = false});
            }
          }
        }

        yield return path;
      }
    }

    IEnumerable<MsbuildItem> IEmitMsbuildItems.CommitToMsbuildItems()
    {
      return myDiskFiles;
    }
  }
}
