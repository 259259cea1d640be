using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util.Special {
  /// <summary>This is some very basic home-made library that doesn't fit anywhere else.</summary>
  /// <remarks>Especially suitable for operations on low-level language objects.</remarks>
  public static class GeneralUtil {
    /// <summary>Returns given value or the closest bound if outside the bounds.</summary>
    /// <returns>Same as <c>Math.Min(Math.Max(value, lowerBound), upperBound)</c>.</returns>
    public static int EnsureInRange(this int value, int lowerBound, int upperBound) {
      // Bounds should satisfy lowerBound <= upperBound. For example, 15 in [0, 10] gives 10, and
      // -3 gives 0.
      return value < lowerBound ? lowerBound : value > upperBound ? upperBound : value;
    }

    #region If's

    //  Helpers as alternatives to result-bearing ifs, so that could be written without variables, control etc.

    /// <example><code>
    /// GeneralUtil.If(x.Foo(), () => { Console.WriteLine("x.Foo()"); } , () => { Console.WriteLine("!x.Foo()"); });
    /// </code></example>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void If(bool condition,
      [NotNull, InstantHandle] Action FTrue, [NotNull, InstantHandle] Action FFalse) {
      // Both delegates are checked before either runs, so a null in the branch not taken still
      // throws.
      if (FTrue == null) throw new ArgumentNullException("FTrue");
      if (FFalse == null) throw new ArgumentNullException("FFalse");
      if (condition) FTrue();
      else FFalse();
    }

    /// <example><code>
    /// GeneralUtil.If(x.Foo(), () => { Console.WriteLine("x.Foo()"); });
    /// </code></example>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void If(this bool condition, [NotNull] Action FTrue) {
      if (FTrue == null) throw new ArgumentNullException("FTrue");
      if (condition) FTrue();
    }

    /// <example><code>
    /// f.IfNotNull(x => Foo(x));
    /// </code></example>
    [ContractAnnotation("object:null => null")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TResult IfNotNull<TInput, TResult>([CanBeNull] this TInput @object,
      [NotNull, InstantHandle] Func<TInput, TResult> functor) where TInput : class {
      // The functor is not null-checked and runs only for a non-null object. A null functor goes
      // unnoticed while the object is null.
      return @object != null ? functor(@object) : default(TResult);
    }

    /// <see cref="IfNotNull{TInput,TResult}(TInput,Func{TInput,TResult})"/>
    [ContractAnnotation("object:null => null")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TResult IfNotNull<TInput, TResult>([CanBeNull] this TInput? @object,
      [NotNull, InstantHandle] Func<TInput?, TResult> functor) where TInput : struct {
      // The functor receives the nullable itself, not the unwrapped value.
      return @object.HasValue ? functor(@object) : default(TResult);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TResult IfNotNull<TInput, TResult>([CanBeNull] this TInput @object,
      [NotNull, InstantHandle] Func<TInput, TResult> functor, TResult @default) where TInput : class {
      // The default is evaluated by the caller even when the object is non-null. The overload
      // below defers it.
      return @object != null ? functor(@object) : @default;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TResult IfNotNull<TInput, TResult>(
      [CanBeNull] this TInput @object, [NotNull, InstantHandle] Func<TInput, TResult> functor,
      [NotNull] Func<TResult> @default) where TInput : class
    {
      return @object != null ? functor(@object) : @default();
    }

    /// <example><code>
    /// List.Item x = GetSome();
    /// List.Item y = x.IfNull(x => GetSomeOtherItem(x));
    /// // now y is guaranteed to be non-null
    /// </code></example>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static T IfNull<T>([CanBeNull] this T @object, [NotNull, InstantHandle] Func<T> functor) where T : class {
      // The result is null only if the functor itself returns null.
      return @object ?? functor();
    }

    #endregion

    /// <example><code>
    /// x.IsAnyOf(a, b, c);
    /// </code></example>
    /// <exception cref="ArgumentNullException"><paramref name="set"/> is null.</exception>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool IsAnyOf<T>(this T t, [NotNull] params T[] set) {
      // Static object.Equals is used, so a null t matches a null entry. An empty set gives false.
      if (set == null) throw new ArgumentNullException("set");
      foreach (T other in set)
        if (Equals(t, other)) return true;
      return false;
    }

    /// <example><code>
    /// "Hello!".QuoteIfNeeded()
    /// </code></example>
    [NotNull]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static string QuoteIfNeeded([CanBeNull] this object o) {
      // A null object and a ToString that returns null both yield placeholder text. Only the
      // second case is logged.
      if (o == null) return "<NULL>";
      string s = o.ToString();
      if (s == null) {
        var exception = new InvalidOperationException("The object's ToString must not be Null.");
        Logger.LogException(exception);
        return "<MISSING_VALUE>";
      }
      return StringUtil.QuoteIfNeeded(s);
    }

    /// <summary>Function-call alternative for the scoped operations.</summary>
    /// <example><code>var list = GeneralUtil.Return&lt;List&lt;int>>(f => { <c>var</c> res = new List&lt;int>{0}; f(res); return res; });</code></example>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static T Return<T>([NotNull] [InstantHandle] Action<Func<T, T>> action) {
      // The setter passed to action stores and returns its argument, so the last call wins. If it
      // is never called, the result is default(T).
      T retval = default(T);
      action(value => retval = value);
      return retval;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static T With<T>(this T control, [NotNull] [InstantHandle] Action<T> action) {
      action(control);

      return control;
    }

    /// <summary>Passes the value on to the function and returns what it gives: <c>x.Pipe(F)</c> is <c>F(x)</c>.</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TResult Pipe<T, TResult>(this T value, [NotNull] [InstantHandle] Func<T, TResult> F) {
      return F(value);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void WithDispose<T>(
      this T disposable, [NotNull] [InstantHandle] Action<T> action) where T : IDisposable
    {
      // The object is disposed even if the action throws.
      using (disposable) action(disposable);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static R WithDispose<T, R>(
      this T disposable, [InstantHandle, NotNull] Func<T, R> F) where T : IDisposable
    {
      using (disposable) return F(disposable);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void WithDisposeNotNull<T>(
      [CanBeNull] this T disposable, [NotNull] [InstantHandle] Action<T> F) where T : class, IDisposable
    {
      // A using block accepts a null reference and skips Dispose, so a null input does nothing.
      using (disposable) if (disposable != null) F(disposable);
    }

    /// <summary>
    /// The object as the given type, Null when it is Null or of another type (the <c>as</c> operator in a chain).
    /// </summary>
    [CanBeNull]
    public static T As<T>([CanBeNull] this object item) where T : class {
      return item as T;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static T WithNotNull<T>([CanBeNull] this T item,
      [NotNull] [InstantHandle] Action<T> F) {
      // F is checked even when item is null.
      if (F == null) throw new ArgumentNullException("F");
      if (item != null) F(item);
      return item;
    }

    /// <summary>
    /// Reverse path (from root down) of parent nodes until root is reached.
    /// </summary>
    /// <typeparam name="T">Type of graph nodes.</typeparam>
    /// <param name="node">Node for which to get the path.</param>
    /// <param name="getParent">Functor for getting a node parent.</param>
    public static IEnumerable<T> SelfAndParentReversedPath<T>(
      [NotNull] this T node, [NotNull] Func<T, T> getParent) where T : class {
      // This yields the node first, then its parent, grandparent and so on, up to the node whose
      // parent is null.
      return new[] { node }.Concat(node.ParentReversedPath(getParent));
    }

    /// <summary>
    /// Reverse path (from root down) of parent nodes until root is reached.
    /// </summary>
    /// <typeparam name="T">Type of graph nodes.</typeparam>
    /// <param name="node">Node for which to get the path.</param>
    /// <param name="getParent">Functor for getting a node parent.</param>
    public static IEnumerable<T> ParentReversedPath<T>(
      [NotNull] this T node, [NotNull] Func<T, T> getParent) where T : class {
      // This is lazy: getParent runs only during enumeration. A cycle among parents makes the
      // enumeration endless.
      T current = getParent(node);
      while (current != null) {
        yield return current;
        current = getParent(current);
      }
    }

    /// <summary>
    /// This is a pre-order walk. A false from action stops the whole walk and returns false. A
    /// false from visitChildren skips only that subtree. Null children count as none. Recursion
    /// depth equals tree depth.
    /// </summary>
    public static bool Dfs<T>(T root, Func<T, bool> action, Func<T, IEnumerable<T>> getChildren,
      Func<T, bool> visitChildren) {
      bool b = action(root);
      if (!b) return false;

      if (visitChildren(root)) {
        foreach (T child in getChildren(root) ?? EmptyList<T>.InstanceList) {
          b = Dfs(child, action, getChildren, visitChildren);
          if (!b) return false;
        }
      }

      return true;
    }
  }
}
