/*
 * Defines the kinds of bitmap resource and four emitter contracts. Each emitter commits its output
 * as bitmap resources, ResX nodes, MSBuild items or generated type declarations, and never returns
 * null.
 */
using System.CodeDom;
using System.Collections.Generic;
using System.Resources;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  /// <summary>
  /// Separates bitmaps used as command images from bitmaps used for window frames.
  /// </summary>
  public enum VsBitmapResourceKind
  {
    CommandImage,
    WindowFrameBitmap,
  }

  public interface IEmitBitmapResources
  {
    [NotNull]
    IEnumerable<BitmapResource> CommitToResources();
  }

  public interface IEmitResXDataNodes
  {
    [NotNull]
    IEnumerable<ResXDataNode> CommitToResX();
  }

  public interface IEmitMsbuildItems
  {
    [NotNull]
    IEnumerable<MsbuildItem> CommitToMsbuildItems();
  }

  public interface IEmitSourceFiles
  {
    [NotNull]
    IEnumerable<CodeTypeDeclaration> CommitToSourceFiles();
  }
}
