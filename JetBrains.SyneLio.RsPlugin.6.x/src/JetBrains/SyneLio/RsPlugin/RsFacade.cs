/*
 * Exposes unit test lookup, test runs and code navigation to the SyneLio side through the holder
 * that this shell component registers itself in on construction and clears on disposal. Each
 * public operation logs its request, then goes through RunGuardedWithTestManagers, which resolves
 * the solution tracked by SolutionStateTracker, takes the unit test and session managers for it
 * and runs the work inside a reentrancy guard and a shell read lock. Test names are looked up as
 * element ids. Navigation results are wrapped as RsNavigationPoint objects that reuse this
 * component's threading, lock and window context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.UnitTestExplorer;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.SyneLio.RsFacade;
using JetBrains.SyneLio.TestsSupport;
using JetBrains.Threading;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;

namespace JetBrains.SyneLio.RsPlugin
{
  [ShellComponent]
  public class RsFacade : IRsFacade, IDisposable
  {
    private readonly UnitTestHost myUnitTestHost;
    private readonly ShellLocks myShellLocks;
    private readonly IThreading myThreading;
    private readonly MainWindowPopupWindowContext myContext;

    public RsFacade(UnitTestHost unitTestHost, ShellLocks shellLocks, IThreading threading, MainWindowPopupWindowContext context)
    {
      myUnitTestHost = unitTestHost;
      myShellLocks = shellLocks;
      myThreading = threading;
      myContext = context;
      // Publishing this instance makes it reachable to callers that only know the holder; Dispose
      // sets it back to null so they stop seeing a disposed facade.
      RsFacadeHolder.Instance.ReSharperFacade = this;
    }

    public void Dispose()
    {
      RsFacadeHolder.Instance.ReSharperFacade = null;
    }

    public IEnumerable<IRsNavigationPoint> GetNavigationPoints(string testName)
    {
      LogMessage("Getting unit test navigation points for the test '{0}'...", testName);
      // Stays null when no solution is open, no element or declared element is found, or the
      // guarded action does not run, and the return then falls back to an empty sequence.
      IEnumerable<IRsNavigationPoint> result = null;
      RunGuardedWithTestManagers((manager, sessionManager) =>
      {
        // Only the first element matching the id is used, so any other elements registered under
        // the same id are ignored.
        var decls = manager.GetElementsById(testName).FirstOrDefault();
        if (decls == null)
        {
          LogMessage("There is no unit test element for the test '{0}'.", testName);
          return;
        }

        var element = decls.GetDeclaredElement();
        if (element == null)
        {
          LogMessage("There is no declared element for the test '{0}'.", testName);
          return;
        }

        result = CollectNavigationPoints(element);
      });

      return result ?? Enumerable.Empty<IRsNavigationPoint>();
    }

    public void RunTests(IEnumerable<string> testNames)
    {
      LogMessage("Running unit tests with names '{0}'...", testNames.Join("', '"));
      RunGuardedWithTestManagers((manager, sessionManager) =>
      {
        // A set, so a name given twice, or names that resolve to the same element, put that
        // element in the run only once.
        var decls = new HashSet<IUnitTestElement>();
        foreach (var testName in testNames)
        {
          decls.AddRange(manager.GetElementsById(testName));
        }

        var provider = myUnitTestHost.GetProvider("Process");
        sessionManager.RunInCurrentOrNewSession(new UnitTestElements(decls, null), provider);
      });
    }

    public void AppendTestsToSession(IEnumerable<string> testNames, string sessionName)
    {
      LogMessage("Appending unit tests with names '{0}' to the session...", testNames.Join("', '"));
      RunGuardedWithTestManagers((manager, sessionManager) =>
                                 {
                                    var decls = new HashSet<IUnitTestElement>();
                                    foreach (var testName in testNames)
                                    {
                                      decls.AddRange(manager.GetElementsById(testName));
                                    }

                                    LogMessage("Found {0} unit test elements", decls.Count);

                                    // With a session already current, the elements are added to it
                                    // and it is brought forward; otherwise a new session is built
                                    // from them and opened.
                                    if (sessionManager.CurrentSession != null)
                                    {
                                      LogMessage("Adding elements to current test session.");

                                      sessionManager.CurrentSession.AddElements(decls);
                                      sessionManager.ActivateSession(sessionManager.CurrentSession);
                                    }
                                    else
                                    {
                                      LogMessage("Creating new test session");

                                      var session = sessionManager.CreateSession(decls);
                                      sessionManager.OpenSession(session, true);
                                    }
                                 });
    }

    /// <summary>
    /// Returns an empty sequence rather than null when there is no solution or navigation manager,
    /// so callers can enumerate the result directly.
    /// </summary>
    private IEnumerable<IRsNavigationPoint> CollectNavigationPoints(params object[] targets)
    {
      if (SolutionStateTracker.Instance.CurrentSolution == null)
      {
        LogMessage("Solution is not available");
        return Enumerable.Empty<IRsNavigationPoint>();
      }

      var navigationManager = NavigationManager.GetInstance(SolutionStateTracker.Instance.CurrentSolution);
      if (navigationManager == null)
      {
        LogMessage("Navigation manager is not available for the current solution");
        return Enumerable.Empty<IRsNavigationPoint>();
      }

      // Each target may give several points, and each point becomes one wrapper. ToList runs the
      // query now, while the caller still holds the read lock, because each wrapper reads its text
      // and image in its constructor.
      return targets
        .SelectMany(target => navigationManager.GetNavigationPoints(target), 
        (target, point) => new RsNavigationPoint(point, myThreading, myShellLocks, myContext))
        .Cast<IRsNavigationPoint>()
        .ToList();
    }

    /// <summary>
    /// Without an open solution the action is never called, so callers must treat values they set
    /// inside it as possibly unset.
    /// </summary>
    private void RunGuardedWithTestManagers(Action<UnitTestManager, UnitTestSessionManager> action)
    {
      RunGuarded(() =>
      {
        var solution = SolutionStateTracker.Instance.CurrentSolution;
        if (solution == null)
        {
          LogMessage("Solution is not available");
          return;
        }

        var unitTestManager = UnitTestManager.GetInstance(solution);
        var sessionManager = UnitTestSessionManager.GetInstance(solution);

        action(unitTestManager, sessionManager);
      });
    }
    /// <summary>
    /// The work runs inside the reentrancy guard and under the shell read lock, and the guard is
    /// named for this facade.
    /// </summary>
    private void RunGuarded(Action action)
    {
      myThreading.ReentrancyGuard.TryExecute("RsFacade.RunGuarded",
                   () => myShellLocks.ExecuteWithReadLock(action));
    }

    /// <summary>
    /// The message is only formatted when a SyneLio facade is present; otherwise it is dropped.
    /// Placeholders in the message must match the arguments given, as String.Format requires.
    /// </summary>
    private static void LogMessage(String message, params object[] args)
    {
      if (RsFacadeHolder.Instance.SyneLioFacade != null) {
        RsFacadeHolder.Instance.SyneLioFacade.LogMessage("[RsFacade] " + String.Format(message, args));
      }
    }
  }
}
