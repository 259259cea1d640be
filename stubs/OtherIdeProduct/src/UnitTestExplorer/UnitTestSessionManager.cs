// Stand-in for the other IDE product: the solution's unit-test sessions. A session is created, opened (shown), made the
// current one, and tests are run in the current session or, when there is none, in a new one.
using System.Collections.Generic;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.Util;

namespace JetBrains.ReSharper.UnitTestExplorer
{
  [SolutionComponent]
  public class UnitTestSessionManager
  {
    public UnitTestSession CurrentSession { get; private set; }

    public UnitTestSession CreateSession(IEnumerable<IUnitTestElement> elements, string title, IHostProvider provider)
    {
      Logger.LogMessage("[Unit test sessions] created '{0}'", title);
      return new UnitTestSession(title, elements);
    }

    public void OpenSession(UnitTestSession session, bool activate)
    {
      Logger.LogMessage("[Unit test sessions] opened '{0}'", session.Title);
      if (activate)
        ActivateSession(session);
    }

    public void ActivateSession(UnitTestSession session)
    {
      CurrentSession = session;
      Logger.LogMessage("[Unit test sessions] current: '{0}'", session.Title);
    }

    public void RunInCurrentOrNewSession(UnitTestElements elements, IHostProvider provider)
    {
      var session = CurrentSession;
      if (session == null)
      {
        session = CreateSession(elements.All, "Unit Test Session", provider);
        OpenSession(session, true);
      }
      else
        session.AddElements(elements.All);
      provider.Run(session, elements);
    }
  }
}
