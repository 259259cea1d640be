using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.UnitTestExplorer;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Elements;
using JetBrains.SyneLio.RsFacade;
using JetBrains.ReSharper.Psi;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.SyneLio.RsPlugin
{
    [SolutionComponent]
    public class RsFacade : IRsFacade, IDisposable
    {
        private readonly UnitTestHost myUnitTestHost;
        private readonly UnitTestElementByProjectCache myTestElementsCache;
        private readonly UnitTestSessionManager myTestSessionManager;
        private readonly ShellLocks myShellLocks;
        private readonly IThreading myThreading;
        private readonly MainWindowPopupWindowContext myContext;
        private readonly NavigationManager myNavigationManager;

        public RsFacade(UnitTestHost unitTestHost, UnitTestElementByProjectCache testElementsCache, UnitTestSessionManager testSessionManager,
            ShellLocks shellLocks, IThreading threading, MainWindowPopupWindowContext context, NavigationManager navigationManager)
        {
            myUnitTestHost = unitTestHost;
            myTestElementsCache = testElementsCache;
            myTestSessionManager = testSessionManager;
            myShellLocks = shellLocks;
            myThreading = threading;
            myContext = context;
            myNavigationManager = navigationManager;
            // Publishes this instance as the shared facade; Dispose sets it back to null, so
            // callers going through the holder only reach a live component.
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
            RunGuarded(() =>
            {
                // Only the first element with this id is used; any further matches are ignored.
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
                // The declared element is the single navigation target, so a test whose
                // declaration has several navigation points yields several results.
                result = CollectNavigationPoints(declaredElement);
            });
            // If the guarded action exits early or does not run, result is still null, and callers
            // get an empty sequence rather than null.
            return result ?? Enumerable.Empty<IRsNavigationPoint>();
        }

        public void RunTests(IEnumerable<string> testNames)
        {
            LogMessage("Running unit tests with names '{0}'...", StringUtil.Join(testNames, "', '"));
            RunGuarded(() =>
            {
                // A set is used because several names may resolve to the same element, and each
                // element should be run once.
                var allTestElements = new HashSet<IUnitTestElement>();
                foreach (var testName in testNames)
                    allTestElements.AddRange(myTestElementsCache.GetElementsById(testName));
                // The provider registered under the id "Process" is passed along with the elements
                // when the session is started or reused.
                var unitTestProvider = myUnitTestHost.GetProvider("Process");
                myTestSessionManager.RunInCurrentOrNewSession(new UnitTestElements(allTestElements, null), unitTestProvider);
            });
        }

        public void AppendTestsToSession(IEnumerable<string> testNames, string sessionName)
        {
            LogMessage("Appending unit tests with names '{0}' to the session...", StringUtil.Join(testNames, "', '"));
            RunGuarded(() =>
            {
                var allTestElements = new HashSet<IUnitTestElement>();
                foreach (var testName in testNames)
                    allTestElements.AddRange(myTestElementsCache.GetElementsById(testName));
                LogMessage("Found {0} unit test elements", allTestElements.Count);
                // An existing current session receives the new elements and is activated.
                // Otherwise a new session is created under sessionName, which is used only in that
                // branch.
                if (myTestSessionManager.CurrentSession != null)
                {
                    LogMessage("Adding elements to current test session.");
                    myTestSessionManager.CurrentSession.AddElements(allTestElements);
                    myTestSessionManager.ActivateSession(myTestSessionManager.CurrentSession);
                }
                else
                {
                    LogMessage("Creating new test session");
                    myTestSessionManager.OpenSession(myTestSessionManager.CreateSession(allTestElements, sessionName, null), true);
                }
            });
        }

        private IEnumerable<IRsNavigationPoint> CollectNavigationPoints(params object[] targets)
        {
            return targets
                .SelectMany(target => myNavigationManager.GetNavigationPoints(target), (target, point) => new RsNavigationPoint(point, myThreading, myShellLocks, myContext))
                .Cast<IRsNavigationPoint>()
                .ToList();
        }

        /// <summary>
        /// Shared by all public facade methods: the action is handed to the reentrancy guard under
        /// a fixed name, and the read lock is taken only when the guard executes it.
        /// </summary>
        private void RunGuarded(Action action)
        {
            myThreading.ReentrancyGuard.TryExecute("RsFacade.RunGuarded", 
                () => myShellLocks.ExecuteWithReadLock(action));
        }

        /// <summary>
        /// Messages are dropped silently while no SyneLio facade is registered; args are formatted
        /// with string.Format, so braces in the message must be escaped.
        /// </summary>
        private static void LogMessage(string message, params object[] args)
        {
            if (RsFacadeHolder.Instance.SyneLioFacade != null)
                RsFacadeHolder.Instance.SyneLioFacade.LogMessage("[RsFacade] " + string.Format(message, args));
        }
    }
}
