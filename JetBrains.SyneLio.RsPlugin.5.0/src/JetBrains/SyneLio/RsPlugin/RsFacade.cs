using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestExplorer;
using JetBrains.SyneLio.RsFacade;
using JetBrains.SyneLio.TestsSupport;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.SyneLio.RsPlugin
{
  [ShellComponentInterface, ShellComponentImplementation]
  public class RsFacade : IRsFacade, IShellComponent
  {
    public void Init()
    {
      // Makes this component reachable through the shared holder for code outside the component
      // container; Dispose sets it back to null.
      RsFacadeHolder.Instance.ReSharperFacade = this;
    }

    public void Dispose()
    {
      RsFacadeHolder.Instance.ReSharperFacade = null;
    }

    /// <summary>
    /// If the shell, solution or a manager is missing, the action is skipped without error and an
    /// empty set is returned.
    /// </summary>
    public IEnumerable<IRsNavigationPoint> GetNavigationPoints(string testName)
    {
      var result = new HashSet<IRsNavigationPoint>();

      RunGuardedWithManagers((unitTestManager, navigationManager) =>
        {
            // SearchTestsByName is a lazy iterator, so IsEmpty and the foreach below each run the
            // search over the elements again.
            var foundElements = SearchTestsByName(unitTestManager.UnitTestElements.ToArray(), testName);
            if (foundElements.IsEmpty())
            {
                // Caught inside RunGuardedWithManagers and rethrown from there to the caller of
                // this method.
                throw new RsException("No tests found in solution for name '{0}'", testName);
            }

            foreach (var element in foundElements)
            {
                var declaredElement = element.GetDeclaredElement();
                if (declaredElement == null)
                {
                    // Matched elements without a declared element are skipped, so the result can
                    // be empty even when tests matched.
                    LogMessage("There is no declared element for the test '{0}'.", testName);
                    continue;
                }

                var navigationPoints = navigationManager.GetNavigationPoints(declaredElement);
                foreach (var navigationPoint in navigationPoints)
                {
                    result.Add(new RsNavigationPoint(navigationPoint));
                }
            }
        });

      return result;
    }

    public void RunTests(IEnumerable<string> testNames)
    {
      RunGuardedWithManagers((unitTestManager, navigationManager) =>
        {
            var testNamesAsArray = testNames.ToArray();
            var unitTestElements = unitTestManager.UnitTestElements;

            var elementsToRun = SearchTestsByNames(unitTestElements.ToArray(), testNamesAsArray);
            if (elementsToRun.IsEmpty())
            {
                throw new RsException("No tests found in solution for names:\n{0}", string.Join(Environment.NewLine, testNamesAsArray));
            }

            // The matched elements are passed as the first list with an empty second list, using
            // the host provider named "Process".
            unitTestManager.RunElements(elementsToRun.ToList(), new List<UnitTestElement>(), unitTestManager.GetHostProvider("Process"));
        });
    }

    public void AppendTestsToSession(IEnumerable<string> testNames, string sessionName)
    {
      RunGuardedWithManagers((unitTestManager, navigationManager) =>
        {
            var testNamesAsArray = testNames.ToArray();
            var unitTestElements = unitTestManager.UnitTestElements;

            var elementsToRun = SearchTestsByNames(unitTestElements.ToArray(), testNamesAsArray);
            if (elementsToRun.IsEmpty())
            {
                throw new RsException("No tests found in solution for names:\n{0}", string.Join(Environment.NewLine, testNamesAsArray));
            }

            // The session is named before it is opened. The cast below requires the manager to be
            // a UnitTestManagerImpl; any other implementation throws InvalidCastException.
            var session = unitTestManager.CreateSession(elementsToRun);
            session.Name = sessionName;
            ((UnitTestManagerImpl) unitTestManager).OpenSession(session);
        });
    }

    private static void RunGuardedWithManagers(Action<UnitTestManager, NavigationManager> action)
    {
      // Only RsException is collected; other exceptions from the action are not caught here.
      var threatExceptions = new List<Exception>();
      RunGuarded(() =>
        {
            // Each of the three lookups below logs its failure and returns, which skips the action
            // rather than throwing.
            var solution = SolutionStateTracker.Instance.CurrentSolution;
            if (solution == null)
            {
                LogMessage("Solution is not available");
                return;
            }

            var unitTestManager = UnitTestManager.GetInstance(solution);
            if (unitTestManager == null)
            {
                LogMessage("Unit test manager is not available for the current solution");
                return;
            }

            var navigationManager = NavigationManager.GetInstance(solution);
            if (navigationManager == null)
            {
                LogMessage("Navigation manager is not available for the current solution");
                return;
            }

            try
            {
                action(unitTestManager, navigationManager);
            }
            catch (RsException e)
            {
                threatExceptions.Add(e);
            }
        });

      // If the action ran and raised RsException, only the first one is rethrown after RunGuarded
      // returns; if the action was skipped, nothing is thrown.
      if (threatExceptions.Any())
      {
        throw threatExceptions.First();
      }
    }

    private static void RunGuarded(Action action)
    {
      if (!Shell.HasInstance)
      {
        LogMessage("Shell is not available");
        return;
      }

      // The action runs inside a read lock, passed to the shell's reentrancy guard under this
      // name; the result of TryExecute is ignored.
      Shell.Instance.Invocator.ReentrancyGuard.TryExecute("ReSharperFacade.RunGuarded", () => ReadLockCookie.Execute(action));
    }

      /// <summary>
      /// Duplicates and null names are removed before searching. The set merges elements found by
      /// several names, so each element appears once, in no set order.
      /// </summary>
      private static IEnumerable<UnitTestElement> SearchTestsByNames(UnitTestElement[] elements, string[] testNames)
    {
      var set = new HashSet<UnitTestElement>();
      var query = from name in testNames.Distinct().WhereNotNull() select name;
      foreach (var name in query)
      {
        set.AddRange(SearchTestsByName(elements, name));
      }

      return set;
    }

    /// <summary>
    /// The id is split at dots two ways. For "A.B.C.Test", one component gives type "A.B.C" and
    /// short name "Test", and two components give "A.B" and "C.Test". For a one-part id "Test",
    /// both splits give an empty type part and "Test", because Take of a negative count yields
    /// nothing and Skip of one yields everything. Trim removes stray dots at either end. The body
    /// runs only when the result is enumerated.
    /// </summary>
    private static IEnumerable<UnitTestElement> SearchTestsByName(IEnumerable<UnitTestElement> elements, string testId)
    {
      var testIdComponents = testId.Split('.');

      Func<int, Pair<string, string>> GetTypeClrNameAndTestShortName = shortNameComponentsNumber =>
      {
        var first = string.Join(".", testIdComponents.Take(testIdComponents.Length - shortNameComponentsNumber).ToArray()).Trim('.');
        var second = string.Join(".", testIdComponents.Skip(testIdComponents.Length - shortNameComponentsNumber).ToArray()).Trim('.');
        return new Pair<string, string>(first, second);
      };

      var searchByOneTestIdComponent = GetTypeClrNameAndTestShortName(1);
      var searchByTwoTestIdComponents = GetTypeClrNameAndTestShortName(2);

      foreach (var unitTestElement in elements)
      {
        // An id equal to an element's type CLR name matches every element of that type, ignoring
        // case.
        var typeClrName = unitTestElement.GetTypeClrName();

        // full name search
        if (typeClrName.Equals(testId, StringComparison.OrdinalIgnoreCase))
        {
          yield return unitTestElement;
          continue;
        }

        var unitTestElementShortName = unitTestElement.ShortName;
        // A one-part short name must match both the last id part and the type name. A two-part
        // short name is compared on its own, such as "C.Test" for "A.B.C.Test", so equal two-part
        // names in other types match too. Short names with three or more parts never match here.
        var testIdComponentsShortName = unitTestElementShortName.Split('.');

        // search by one test id component
        if (testIdComponentsShortName.CountIs(1)
          && unitTestElementShortName.Equals(searchByOneTestIdComponent.Second, StringComparison.OrdinalIgnoreCase)
          && typeClrName.Equals(searchByOneTestIdComponent.First, StringComparison.OrdinalIgnoreCase))
        {
          yield return unitTestElement;
          continue;
        }

        // search by two test id components
        if (testIdComponentsShortName.CountIs(2)
          && unitTestElementShortName.Equals(searchByTwoTestIdComponents.Second, StringComparison.OrdinalIgnoreCase))
        {
          yield return unitTestElement;
        }
      }
    }

    private static void LogMessage(string message, params object[] args)
    {
      // Messages are dropped while no SyneLio facade is registered. Args are formatted with
      // string.Format, so braces in message must be escaped.
      if (RsFacadeHolder.Instance.SyneLioFacade != null)
      {
        RsFacadeHolder.Instance.SyneLioFacade.LogMessage("[RsFacade] " + string.Format(message, args));
      }
    }
  }

  /// <summary>
  /// Text is read once under a read lock when the point is built. Navigate uses options from an
  /// empty popup window context and runs the navigation under the shell's reentrancy guard and a
  /// read lock.
  /// </summary>
  internal class RsNavigationPoint : IRsNavigationPoint, ITestNavigationPoint
  {
    private readonly INavigationPoint myPoint;

    public RsNavigationPoint(INavigationPoint point)
    {
      myPoint = point;
      ReadLockCookie.Execute(() => { Text = point.GetPresentationText().Text; });
    }

    public string Text { get; private set; }

    public void Navigate(bool transferFocus)
    {
      var options = NavigationOptions.FromWindowContext(PopupWindowContext.Empty, "Navigation", transferFocus);
      Shell.Instance.Invocator.ReentrancyGuard.TryExecute("RsNavigationPoint.Navigate", () => ReadLockCookie.Execute(() => myPoint.Navigate(options)));
    }
  }
}
