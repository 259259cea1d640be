/*
 * Wraps UI Automation element access in typed extension methods and a fluent search builder.
 * Property readers cast the boxed result of GetCurrentPropertyValue, and pattern helpers find a
 * pattern's identifier by reflection before asking the element for it. Where and Union calls build
 * up a Condition inside an AutomationElementSearch, which changes that search object and returns
 * the same instance. A terminal call (All, First, FirstOrDefault or Single) then runs the query in
 * one of two ways. The plain mode uses the automation tree's FindAll or FindFirst. The HWND mode
 * enumerates native window handles around the root, keeps those on the root's process and thread,
 * and tests each against the condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

using System.Windows.Automation;


namespace JetBrains.VsIntegration.Automation {
  /// <summary>
  /// Extension methods around the UI Automation framework.
  /// </summary>
  /// <remarks>
  /// UI Automation API is unclean and therefore somewhat inconvenient. In particular, casting a
  /// <see cref="AutomationProperty" /> to its desired return type does not work very well from the C#
  /// static typing system point of view.
  ///
  /// This class offers a set of convenient extensions around <see cref="AutomationElement" /> to make
  /// the API hopefully easier to use.
  /// </remarks>
  public static class AutomationElementEx {
    public static string AutomationId([NotNull] this AutomationElement uia) {
      if (uia == null) throw new ArgumentNullException("uia");
      return (string)uia.GetCurrentPropertyValue(AutomationProperties.AutomationId);
    }


    public static string ClassName([NotNull] this AutomationElement uia) {
      if (uia == null) throw new ArgumentNullException("uia");
      return (string)uia.GetCurrentPropertyValue(AutomationProperties.ClassName);
    }


    public static ControlType ControlType([NotNull] this AutomationElement uia) {
      if (uia == null) throw new ArgumentNullException("uia");
      return (ControlType)uia.GetCurrentPropertyValue(AutomationProperties.ControlType);
    }


    /// <summary>
    /// NativeWindowHandle can come back boxed as several integer types, so each supported one is
    /// converted to IntPtr. A null value or any other type raises InvalidOperationException.
    /// </summary>
    public static IntPtr Hwnd([NotNull] this AutomationElement uia) {
      if (uia == null) throw new ArgumentNullException("uia");
      object objIntPtr = uia.GetCurrentPropertyValue(AutomationProperties.NativeWindowHandle);

      if (objIntPtr == null)
        throw new InvalidOperationException("Could not get the HWND because this UI Automation Element is not a window.");

      if (objIntPtr is IntPtr)
        return (IntPtr)objIntPtr;
      if (objIntPtr is UIntPtr)
        return new IntPtr((long)((UIntPtr)objIntPtr).ToUInt64());
      if (objIntPtr is int)
        return new IntPtr((int)objIntPtr);
      if (objIntPtr is long)
        return new IntPtr((long)objIntPtr);

      throw new InvalidOperationException(string.Format("The HWND value is of an unsupported type {0}.", objIntPtr.GetType().QuoteIfNeeded()));
    }


    /// <summary>
    /// A null element or an element without InvokePattern fails inside Pattern, not here.
    /// </summary>
    public static void Invoke([NotNull] this AutomationElement uia) {
      uia.InvokePattern().Invoke();
    }


    [NotNull] public static InvokePattern InvokePattern([NotNull] this AutomationElement uia)
    {
      return uia.Pattern<InvokePattern>();
    }


    public static string Name([NotNull] this AutomationElement uia) {
      if (uia == null) throw new ArgumentNullException("uia");
      return (string)uia.GetCurrentPropertyValue(AutomationProperties.Name);
    }


    /// <summary>
    /// Reads the public static field named "Pattern" on TPattern (for example
    /// InvokePattern.Pattern) to get the AutomationPattern identifier without a separate argument.
    /// </summary>
    [NotNull] public static TPattern Pattern<TPattern>([NotNull] this AutomationElement uia)
      where TPattern : BasePattern
    {
      if (uia == null) throw new ArgumentNullException("uia");

      FieldInfo fi = typeof(TPattern).GetField("Pattern", BindingFlags.Static | BindingFlags.Public);
      var pattern = (AutomationPattern)fi.GetValue(null);
      object rv = uia.GetCurrentPattern(pattern);

      // A null pattern result becomes an exception naming both the pattern type and the element
      // type.
      if (rv == null)
        throw new InvalidOperationException(string.Format("The {0} is not available on this {1}.", typeof(TPattern).Name, uia.GetType().Name));

      return (TPattern)rv;
    }


    /// <summary>
    /// Uses a plain cast with no conversion, so TValue must match the boxed type exactly. For
    /// example, unboxing a boxed int as long throws InvalidCastException.
    /// </summary>
    [NotNull] public static TValue Property<TValue>([NotNull] this AutomationElement uia, [NotNull] AutomationProperty prop) {
      if (uia == null) throw new ArgumentNullException("uia");
      if (prop == null) throw new ArgumentNullException("prop");

      return (TValue)uia.GetCurrentPropertyValue(prop);
    }


    /// <summary>
    /// Turns a condition tree into readable text by recursion. For example, Where(Name,
    /// "A").Where(ClassName, "B") gives two parenthesised parts of the form programmatic-name ==
    /// “value”, joined by " AND ".
    /// </summary>
    public static string Render([NotNull] this Condition condition) {
      if (condition == null) throw new ArgumentNullException("condition");

      if (condition is AndCondition)
        return ((AndCondition)condition)
          .GetConditions().Select(cnd => '(' + cnd.Render() + ')').AggregateString(" AND ");

      if (condition is OrCondition)
        return ((OrCondition)condition)
          .GetConditions().Select(cnd => '(' + cnd.Render() + ')').AggregateString(" OR ");

      if (condition is NotCondition)
        return "NOT (" + ((NotCondition)condition).Condition.Render() + ')';

      if (condition is PropertyCondition)
        return ((PropertyCondition)condition).Property.ProgrammaticName
          + " == “" + ((PropertyCondition)condition).Value + "”";

      // Any other Condition subtype is shown by its type name instead of failing.
      return "<Unknown Condition " + condition.GetType().Name.QuoteIfNeeded() + ">";
    }


    /// <summary>
    /// Plain mode: the query runs through the automation tree's FindAll or FindFirst with the given
    /// scope.
    /// </summary>
    public static AutomationElementSearch Search(this AutomationElement element, TreeScope scope) {
      return new AutomationElementSearch(element, scope, false);
    }


    /// <summary>
    /// HWND mode: the scope is applied to native window handles under or above the element's
    /// window, and the condition is tested on each of them.
    /// </summary>
    public static AutomationElementSearch SearchHwnd(this AutomationElement element, TreeScope scope) {
      return new AutomationElementSearch(element, scope, true);
    }


    /// <summary>
    /// Toggles until the state matches. The counter starts at 16 and the test is &gt;= 0, so Toggle
    /// runs at most 17 times. If the element is already in the state, Toggle is never called. The
    /// exception is thrown only when the counter runs out.
    /// </summary>
    public static void ToggleInto(this AutomationElement uia, ToggleState state) {
      TogglePattern toggle = uia.Pattern<TogglePattern>();
      int nAttempts = 16;
      for (; nAttempts >= 0 && toggle.Current.ToggleState != state; nAttempts--)
        toggle.Toggle();
      if (nAttempts < 0)
        throw new InvalidOperationException(string.Format("The element could not be toggled into the desired state {0}.", state));
    }


    public static string ValueGet(this AutomationElement uia) {
      return uia.Pattern<ValuePattern>().Current.Value;
    }


    [NotNull] public static ValuePattern ValuePattern([NotNull] this AutomationElement uia) {
      return uia.Pattern<ValuePattern>();
    }


    public static void ValueSet(this AutomationElement uia, string value) {
      uia.Pattern<ValuePattern>().SetValue(value);
    }


    /// <summary>
    /// Adds IsEnabled == true with AND, as all the Where* helpers below do.
    /// </summary>
    [NotNull] public static AutomationElementSearch WhereEnabled([NotNull] this AutomationElementSearch search) {
      if (search == null) throw new ArgumentNullException("search");
      return search.Where(AutomationProperties.IsEnabled, true);
    }


    [NotNull] public static AutomationElementSearch WhereAutomationIdIs([NotNull] this AutomationElementSearch search, [NotNull] string automationid) {
      if (search == null) throw new ArgumentNullException("search");
      if (automationid == null) throw new ArgumentNullException("automationid");
      return search.Where(AutomationProperties.AutomationId, automationid);
    }


    [NotNull] public static AutomationElementSearch WhereControlTypeIs([NotNull] this AutomationElementSearch search, [NotNull] ControlType controltype) {
      if (search == null) throw new ArgumentNullException("search");
      if (controltype == null) throw new ArgumentNullException("controltype");
      return search.Where(AutomationProperties.ControlType, controltype);
    }


    [NotNull] public static AutomationElementSearch WhereNameIs([NotNull] this AutomationElementSearch search, [NotNull] string name) {
      if (search == null) throw new ArgumentNullException("search");
      if (name == null) throw new ArgumentNullException("name");
      return search.Where(AutomationProperties.Name, name);
    }


    /// <summary>
    /// A mutable query. It holds the root element, the scope, the mode and the condition built so
    /// far, and nothing runs until a terminal method is called.
    /// </summary>
    public class AutomationElementSearch {
      /// <summary>
      /// Null means no filter; GetConditionForSearch replaces it with Condition.TrueCondition.
      /// </summary>
      private Condition myCondition;
      [NotNull] private readonly AutomationElement myElement;
      private readonly bool myIsHwndMode;
      private readonly TreeScope myScope;


      public AutomationElementSearch([NotNull] AutomationElement element, TreeScope scope, bool isHwndMode) {
        if (element == null) throw new ArgumentNullException("element");
        myElement = element;
        myScope = scope;
        myIsHwndMode = isHwndMode;
      }


      /// <summary>
      /// Returns a new list, which is empty when nothing matches.
      /// </summary>
      [NotNull] public ICollection<AutomationElement> All() {
        return FindAllCore();
      }


      /// <summary>
      /// Turns FirstOrDefault's null into an exception for callers that need a hit.
      /// </summary>
      [NotNull] public AutomationElement First() {
        AutomationElement rvElement = FirstOrDefault();
        if (rvElement == null) {
          var ex = new InvalidOperationException("The search yielded no elements.");
          throw ex;
        }
        return rvElement;
      }


      [CanBeNull] public AutomationElement FirstOrDefault() {
        return ExecRequest(FindFirstOrDefaultCore);
      }


      /// <summary>
      /// Finds the the search results and returns a single element or fails. The error message
      /// indicates that either zero or more than one element has been found.
      /// </summary>
      /// <param name="errormessage">Prefixes the error message for when the search yields zero or more than one element.</param>
      [NotNull]
      public AutomationElement Single(string errormessage = ""){
        // Runs the full search so that both zero hits and several hits can be detected. Each error
        // text is errormessage followed by one of the two fixed suffixes.
        return ExecRequest(() => {
          var hits = FindAllCore();
          AutomationElement result = null;
          Logger.Annotate(
            () => result = hits.Single(
                        errormessage + " The search yielded no results.",
                        errormessage + " The search yielded ambiguous result."
                      ),
            ex => {});
          return result;
        });
      }


      /// <summary>
      /// Adds a potential search criteria by the OR condition.
      /// </summary>
      /// <remarks>
      /// Note that the operation is not associative. Therefore A.Where(x).Union(y) != A.Union(y).Where(x).
      /// </remarks>
      public AutomationElementSearch Union(AutomationProperty prop, object value) {
        // Trace of the non-associative case: from an empty search, Where(x).Union(y) gives x OR y,
        // but Union(y).Where(x) gives y AND x.
        var cnd = new PropertyCondition(prop, value);
        if (myCondition == null)
          myCondition = cnd;
        else if (myCondition is OrCondition)
          myCondition = new OrCondition(((OrCondition)myCondition).GetConditions().Concat(cnd).ToArray());
        else
          myCondition = new OrCondition(myCondition, cnd);

        return this;
      }


      /// <summary>
      /// Adds a search criteria for the specified property by the AND condition.
      /// </summary>
      /// <remarks>
      /// The desired POSIX notation for the search query should look like "Name EQ "Potato" AND ClassName EQ "ErrorList"" and written as
      ///   Search(root, TreeScope.Descendants)
      ///    .Where(AutomationProperties.Name, "Potato")
      ///    .Where(AutomationProperties.ClassName, "ErrorList")
      ///    .Single();
      /// </remarks>
      public AutomationElementSearch Where(AutomationProperty prop, object value) {
        // Same shape as Union. From an empty search the first Where stores the bare
        // PropertyCondition, and later calls flatten into a single AndCondition.
        var cnd = new PropertyCondition(prop, value);
        if (myCondition == null)
          myCondition = cnd;
        else if (myCondition is AndCondition)
          myCondition = new AndCondition(((AndCondition)myCondition).GetConditions().Concat(cnd).ToArray());
        else
          myCondition = new AndCondition(myCondition, cnd);

        return this;
      }


      /// <summary>
      /// Tests a condition against one element only, by searching with TreeScope.Element.
      /// </summary>
      private static bool CheckCondition([NotNull] AutomationElement elem, [NotNull] Condition condition) {
        if (elem == null) throw new ArgumentNullException("elem");
        if (condition == null) throw new ArgumentNullException("condition");
        return elem.FindFirst(TreeScope.Element, condition) != null;
      }


      private static AutomationElement ExecRequest(Func<AutomationElement> FRequest) {
        return FRequest();
      }


      /// <summary>
      /// HWND mode enumerates native handles. The plain mode hands the scope and condition to UI
      /// Automation.
      /// </summary>
      [NotNull] private ICollection<AutomationElement> FindAllCore() {
        return myIsHwndMode
          ? SearchHwndCore().ToList()
          : myElement.FindAll(myScope, GetConditionForSearch()).Cast<AutomationElement>().ToList();
      }


      /// <summary>
      /// In HWND mode the lazy sequence lets FirstOrDefault stop wrapping and testing handles after
      /// the first match.
      /// </summary>
      [CanBeNull] private AutomationElement FindFirstOrDefaultCore() {
        return myIsHwndMode
          ? SearchHwndCore().FirstOrDefault()
          : myElement.FindFirst(myScope, GetConditionForSearch());
      }



      [NotNull] private Condition GetConditionForSearch() {
        return myCondition ?? Condition.TrueCondition;
      }


      /// <summary>
      /// Collects handles for each scope flag that is set, removes duplicates, and keeps those
      /// owned by the root's thread and process. It then wraps each with
      /// AutomationElement.FromHandle and filters them by the condition.
      /// </summary>
      [NotNull]
      private unsafe IEnumerable<AutomationElement> SearchHwndCore() {
        var hwnd = myElement.Hwnd();
        // A zero handle or a handle that is no longer a live window stops the search before any
        // enumeration.
        if (hwnd == IntPtr.Zero || !User32Dll.Helpers.IsWindow(hwnd))
          throw new InvalidOperationException("Cannot perform an HWND search because the root automation element is not a window.");

        List<IntPtr> arDescendantsCache = null;
        // The child window list is fetched at most once and shared by the Children and Descendants
        // branches.
        Func<List<IntPtr>> FGetDescendants = () => arDescendantsCache ?? (arDescendantsCache = User32Dll.Helpers.GetChildWindowHandles(hwnd));

        var arHitHwnds = new List<IntPtr>();
        if ((myScope & TreeScope.Element) != 0)
          arHitHwnds.Add(hwnd);
        if ((myScope & TreeScope.Children) != 0)
          arHitHwnds.AddRange(FGetDescendants().Where(hwndChild => (IntPtr)User32Dll.Helpers.GetParent(hwndChild) == hwnd));
        if ((myScope & TreeScope.Descendants) != 0)
          arHitHwnds.AddRange(FGetDescendants());
        if ((myScope & TreeScope.Parent) != 0)
          arHitHwnds.Add(User32Dll.Helpers.GetParent(hwnd));
        // Walks the parent chain by feeding each handle's GetParent back in, and stops when
        // GetParent returns zero.
        if ((myScope & TreeScope.Ancestors) != 0) {
          arHitHwnds.AddRange(
            hwnd.EnumerateRecursivelyBfs(hwndNext => {
              var hwndParent = User32Dll.Helpers.GetParent(hwndNext);
              return hwndParent != IntPtr.Zero ? new[] {hwndParent} : EmptyArray<IntPtr>.Instance;
            })
          );
        }

        // In the TreeScope enum, Subtree is Element | Children | Descendants, so its bits are
        // already covered by the checks above.
        if ((myScope & TreeScope.Subtree) != 0) {
        }

        uint dwProcessID;
        // The root's thread and process ids are the reference for filtering every hit.
        uint dwRootThreadID = User32Dll.GetWindowThreadProcessId((void*)hwnd, &dwProcessID);
        uint dwRootProcessID = dwProcessID;

        Func<IntPtr, bool> FCheckProcessID =
          hwndChild => {
            uint dwHitProcessID;
            uint dwHitThreadID = User32Dll.GetWindowThreadProcessId((void*)hwndChild, &dwHitProcessID);
            // Both ids must match, so windows on another thread of the same process are dropped
            // too.
            return (dwHitProcessID == dwRootProcessID) && (dwHitThreadID == dwRootThreadID);
          };

        // Distinct is needed because Children and Descendants overlap when both flags are set.
        var filteredHwndList = arHitHwnds.Distinct().Where(FCheckProcessID).ToList();
        var candidates = filteredHwndList.Select(hwndChild => AutomationElement.FromHandle(hwndChild));

        // Beta turns CheckCondition into a one-argument filter that carries the current search
        // condition.
        Func<AutomationElement, bool> FCheckCondition = new Func<AutomationElement, Condition, bool>(CheckCondition).Beta(GetConditionForSearch());
        // Lazy: FromHandle and the condition test run only as the caller enumerates.
        return candidates.Where(FCheckCondition);
      }
    }
  }
}
