// Stand-in for the other IDE product: a test of the unit-test model, known by its id (namespace.class.method).
using JetBrains.ReSharper.Psi;

namespace JetBrains.ReSharper.UnitTestFramework
{
  public interface IUnitTestElement
  {
    string Id { get; }

    IDeclaredElement GetDeclaredElement();
  }
}
