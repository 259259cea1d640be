// Stand-in for the other IDE product: where a code element is declared, a place in a source file.
using JetBrains.Util;

namespace JetBrains.ReSharper.Psi.Tree
{
  public interface IDeclaration
  {
    FileSystemPath SourceFile { get; }

    /// <summary>The offset of the declared name in the file's text.</summary>
    int NameOffset { get; }

    /// <summary>The line of the declared name, from 1.</summary>
    int Line { get; }
  }
}
