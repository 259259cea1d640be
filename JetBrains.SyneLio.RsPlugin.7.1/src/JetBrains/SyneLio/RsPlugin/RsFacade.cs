/*
 * Exposes the unit test runner and navigation to an outside caller through the IRsFacade
 * interface. The component registers itself in RsFacadeHolder when it is constructed and clears
 * that slot when disposed, so callers reach it only while it is alive. Each public method looks up
 * test elements in the per-project cache by test name and then either wraps their navigation
 * points or hands them to the session manager. That work runs through RunGuarded, under the
 * reentrancy guard and the shell read lock. Progress messages go to the SyneLio facade only when
 * one is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.UnitTestExplorer;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.SyneLio.RsFacade;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;
using JetBrains.ProjectModel;

namespace JetBrains.SyneLio.RsPlugin
{
  [SolutionComponent]
  public class RsFacade : IRsFacade, IDisposable
  {
    private readonly UnitTestHost myUnitTestHost;
    private readonly UnitTestElementByProjectCache myTestElementsCache;
    private readonly UnitTestSessionManager myTestSessionManager;
    private readonly IShellLocks myShellLocks;
    private readonly MainWindowPopupWindowContext myContext;
    private readonly NavigationManager myNavigationManager;

    public RsFacade(UnitTestHost unitTestHost, UnitTestElementByProjectCache testElementsCache, UnitTestSessionManager testSessionManager, IShellLocks shellLocks, MainWindowPopupWindowContext context, NavigationManager navigationManager)
    {
      myUnitTestHost = unitTestHost;
      myTestElementsCache = testElementsCache;
      myTestSessionManager = testSessionManager;
      myShellLocks = shellLocks;
      myContext = context;
      myNavigationManager = navigationManager;

      // Publishes this instance as the shared facade; Dispose sets it back to null, so a later
      // solution's component replaces it.
      RsFacadeHolder.Instance.ReSharperFacade = this;
    }

    public void Dispose()
    {
      RsFacadeHolder.Instance.ReSharperFacade = null;
    }

    public IEnumerable<IRsNavigationPoint> GetNavigationPoints(string testName)
    {
      LogMessage("Getting unit test navigation points for the test '{0}'...", testName);

      IEnumerable<IRsNavigationPoint> result = null;
      // The guard's result is ignored, so if the action does not run, result stays null and the
      // caller gets the empty list.
      RunGuarded(() =>
        {
          // Several elements can share an id; only the first is used here, and when there is none
          // the method returns the empty list.
          var testElement = myTestElementsCache.GetElementsById(testName).FirstOrDefault();
          if (testElement == null)
          {
            LogMessage("There is no unit test element for the test '{0}'.", testName);
            return;
          }

          var declaredElement = testElement.GetDeclaredElement();
          if (declaredElement == null)
          {
            LogMessage("There is no declared element for the test '{0}'.", testName);
            return;
          }

          result = CollectNavigationPoints(declaredElement);
        }
      );

      return result ?? EmptyList<IRsNavigationPoint>.InstanceList;
    }

    /// <summary>
    /// ToList forces the query to run now, inside the read lock taken by RunGuarded; a deferred
    /// query would build the points and read their text later, outside that lock.
    /// </summary>
    private IEnumerable<IRsNavigationPoint> CollectNavigationPoints(params object[] targets)
    {
      return targets
        .SelectMany(target => myNavigationManager.GetNavigationPoints(target),
          (target, point) => new RsNavigationPoint(point, myShellLocks, myContext))
        .Cast<IRsNavigationPoint>()
        .ToList();
    }

    public void RunTests(IEnumerable<string> testNames)
    {
      LogMessage("Running unit tests with names '{0}'...", StringUtil.Join(testNames, "', '"));

      RunGuarded(() =>
        {
          // The HashSet drops an element returned for more than one name, so it is run once.
          var elements = new HashSet<IUnitTestElement>();
          foreach (var testName in testNames)
          {
            elements.AddRange(myTestElementsCache.GetElementsById(testName));
          }

          var provider = myUnitTestHost.GetProvider("Process");
          myTestSessionManager.RunInCurrentOrNewSession(new UnitTestElements(elements, null), provider);
        }
      );
    }

    /// <summary>
    /// sessionName is used only when no session is current and a new one has to be created.
    /// </summary>
    public void AppendTestsToSession(IEnumerable<string> testNames, string sessionName)
    {
      LogMessage("Appending unit tests with names '{0}' to the session...", StringUtil.Join(testNames, "', '"));

      RunGuarded(() =>
        {
          var elements = new HashSet<IUnitTestElement>();
          foreach (var testName in testNames)
          {
            elements.AddRange(myTestElementsCache.GetElementsById(testName));
          }

          LogMessage("Found {0} unit test elements", elements.Count);

          if (myTestSessionManager.CurrentSession != null)
          {
            LogMessage("Adding elements to current test session.");
            myTestSessionManager.CurrentSession.AddElements(elements);

            // Activate the 'Unit testing' window for the session if it isn't this session that is the current one.
            myTestSessionManager.ActivateSession(myTestSessionManager.CurrentSession);
          }
          else
          {
            LogMessage("Creating new test session");
            var session = myTestSessionManager.CreateSession(elements, sessionName, null);
            myTestSessionManager.OpenSession(session, true);
          }
        }
      );
    }

    /// <summary>
    /// All facade work goes through here, so no action runs without the read lock or when the guard
    /// does not allow it.
    /// </summary>
    private void RunGuarded(Action action)
    {
      myShellLocks.ReentrancyGuard.TryExecute("RsFacade.RunGuarded", () => myShellLocks.ExecuteWithReadLock(action));
    }

    /// <summary>
    /// Messages are dropped when no SyneLio facade is registered; the arguments are formatted with
    /// string.Format and prefixed with "[RsFacade]".
    /// </summary>
    private static void LogMessage(string message, params object[] args)
    {
      if (RsFacadeHolder.Instance.SyneLioFacade != null)
        RsFacadeHolder.Instance.SyneLioFacade.LogMessage("[RsFacade] " + string.Format(message, args));
    }
  }
}
