// Stand-in for the other IDE product: a unit-test session, a titled list of tests (each once) and the runs made of them.
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.ReSharper.UnitTestFramework
{
  public class UnitTestSession
  {
    public readonly string Title;
    public readonly List<IUnitTestElement> Elements = new List<IUnitTestElement>();

    public UnitTestSession(string title, IEnumerable<IUnitTestElement> elements)
    {
      Title = title;
      AddElements(elements);
    }

    public void AddElements(IEnumerable<IUnitTestElement> elements)
    {
      foreach (var element in elements)
        if (!Elements.Contains(element))
          Elements.Add(element);
      Logger.LogMessage("[Unit test session '{0}'] tests: {1}", Title, string.Join(", ", Elements.ConvertAll(e => e.Id)));
    }
  }
}
