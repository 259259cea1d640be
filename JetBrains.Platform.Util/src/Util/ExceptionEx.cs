/*
 * Attaches debugging values to an exception's Data dictionary, and every public method is marked
 * Conditional on JET_MODE_ASSERT so that calls to it are dropped from builds without that symbol.
 * The object overload stores a value under a name unless that name is already present. The
 * delegate overload computes its value lazily, flattens it with FlattenDataValue into hashtables,
 * arrays and invariant strings, and then forwards it to the object overload. Failures while
 * computing or storing are caught, so adding diagnostics does not replace the exception being
 * reported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Reflection;
namespace JetBrains.Util
{
  //_____________________________________________________________________________
  public static class ExceptionEx
  {
    //___________________________________________________________________________
    // ReSharper disable UnusedParameter.Global

    /// <summary>
    /// Associates the specified data with exception for debugging.
    /// </summary>
    /// <typeparam name="TException"><paramref name="exception"/> type.</typeparam>
    /// <param name="exception">The exception to associate the data with.</param>
    /// <param name="name">Name of debugging data.</param>
    /// <param name="value">Debugging data.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="exception"/> is <see langword="null"/>.</exception>
    [Conditional("JET_MODE_ASSERT")]
    public static void AddData<TException>([NotNull] this TException exception,
                                           [NotNull] [Localizable(false)] string name,
                                           object value)
      where TException : Exception
    {
      if (exception == null) throw new ArgumentNullException("exception");
      // Despite the NotNull annotations, a null name or value is silently ignored rather than
      // rejected.
      if (name == null) return;
      if (value == null) return;

      // The first value stored under a name wins and a later value for that name is not stored; a
      // failure while comparing the two goes to Logger.DropException.
      if (exception.Data.Contains(name))
      {
        var eq = false;
        try
        {
          eq = Equals(value, exception.Data[name]);
        }
        catch (Exception ex)
        {
          Logger.DropException(ex);
        }

        return;
      }

      // Any failure from adding or removing the entry is swallowed, so the data is simply not
      // recorded.
      try
      {
        exception.Data.Add(name, value);

        // remove last rendering for fresh info
        exception.Data.Remove(ExceptionRenderer.RenderedExceptionDataKey);
      }
      catch (Exception)
      {
      }
    }

    /// <inheritdoc cref="AddData{TException}(TException,string,object)"/>
    /// <param name="FValue">Delegate to calculate info.</param>
    [Conditional("JET_MODE_ASSERT")]
    public static void AddData<TException>([NotNull] this TException exception,
                                           [NotNull] [Localizable(false)] string name,
                                           [NotNull] [InstantHandle] Func<object> FValue)
      where TException : Exception
    {
      try
      {
        var val = FValue();
        var fv = FlattenDataValue(val);
        exception.AddData(name, fv);
      }
      catch (Exception)
      {
        // If evaluating or flattening fails, a placeholder string is stored under the same name so
        // the gap shows; a null exception makes both calls throw, and the second failure ends in
        // Logger.DropException.
        try
        {
          exception.AddData(name, "Exception calculating value");
        }
        // ReSharper disable once EmptyGeneralCatchClause
        catch (Exception ex)
        {
          Logger.DropException(ex);
        }
      }
    }

    /// <inheritdoc cref="AddData{TException}(TException,string,object)"/>
    /// <param name="FAddData">Delegate to add data.</param>
    [Conditional("JET_MODE_ASSERT")]
    public static void AddDataIndirect<TException>(
      [NotNull] this TException exception,
      [NotNull] Action<Exception> FAddData) where TException : Exception
    {
      try
      {
        FAddData(exception);
      }
      catch (Exception)
      {
      }
    }

    //________________________________________________________________________
    // ReSharper restore UnusedParameter.Global

    //_________________________________________________________________________
    private static object FlattenDataValue(object oValue)
    {
      if (oValue == null) return null;

      // Dictionaries are checked first because IDictionary also implements ICollection; keys and
      // values are flattened recursively into a new Hashtable.
      if (oValue is IDictionary)
      {
        var htNew = new Hashtable();
        var htSrc = (IDictionary) oValue;

        foreach (DictionaryEntry e in htSrc)
          htNew[FlattenDataValue(e.Key)] = FlattenDataValue(e.Value);

        return htNew;
      }
      // The generic test also catches collections such as HashSet<T> that lack the non-generic
      // ICollection; a List<int> holding 1 and 2 becomes an object array of the invariant strings
      // for 1 and 2.
      if (oValue is ICollection || oValue.GetType().GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>)))
      {
        return (from nested in ((IEnumerable) oValue).OfType<object>() select FlattenDataValue(nested)).ToArray();
      }

      return oValue.ToInvariantString();
    }
  }
}
