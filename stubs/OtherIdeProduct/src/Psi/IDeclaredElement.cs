// Stand-in for the other IDE product: a code element (here a test method) with its declarations.
using System.Collections.Generic;
using JetBrains.ReSharper.Psi.Tree;

namespace JetBrains.ReSharper.Psi
{
  public interface IDeclaredElement
  {
    string ShortName { get; }

    IList<IDeclaration> GetDeclarations();
  }
}
