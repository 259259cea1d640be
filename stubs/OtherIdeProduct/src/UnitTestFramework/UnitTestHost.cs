// Stand-in for the other IDE product: the hosts tests run in, by id. "Process" runs a session's tests in a test
// process of their own; this stand-in starts none and records the run in the log: the session, then each test.
using System.Collections.Generic;
using System.Linq;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.ReSharper.UnitTestFramework
{
  public interface IHostProvider
  {
    string Id { get; }

    void Run(UnitTestSession session, UnitTestElements elements);
  }

  [SolutionComponent]
  public class UnitTestHost
  {
    private readonly IList<IHostProvider> myProviders = new IHostProvider[] {new ProcessHostProvider()};

    public IHostProvider GetProvider(string id)
    {
      return myProviders.FirstOrDefault(provider => provider.Id == id);
    }

    private class ProcessHostProvider : IHostProvider
    {
      public string Id
      {
        get { return "Process"; }
      }

      public void Run(UnitTestSession session, UnitTestElements elements)
      {
        Logger.LogMessage("[Unit test host {0}] running {1} test(s) of the session '{2}'", Id, elements.All.Count, session.Title);
        foreach (var element in elements.All)
          Logger.LogMessage("[Unit test host {0}] run {1}", Id, element.Id);
      }
    }
  }
}
