/*
 * Supplies the value of a DataConstant when an IDataContext is evaluated, and builds lists of such
 * rules. Each rule holds one source, chosen by its constructor: a fixed value, a function
 * returning the value, or a function returning the value paired with an availability flag.
 * IDataRule.Evaluate tries these sources in that order. The DataRules helpers create or extend an
 * IList<IDataRule>, so rule registrations can be chained.
 */
namespace JetBrains.Application.DataContext
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using JetBrains.Annotations;
  using JetBrains.Util;

  public class DataRule<TValue> : IDataRule where TValue : class
  {
    /// <summary>
    /// This rule is built from an evaluation function. It differs from the base only in its
    /// priority, which is 1000000 instead of the field's default of zero.
    /// </summary>
    public class DesperateDataRule : DataRule<TValue>
    {
      public DesperateDataRule(
        [NotNull] string name,
        [NotNull] DataConstant<TValue> dataconstant,
        [NotNull] Func<IDataContext, TValue> FTryEvaluate) : base(name, dataconstant, FTryEvaluate)
      {
        myPriority = 1000000;
      }
    }

    readonly DataConstant<TValue> myDataConstant;
    [CanBeNull] readonly Func<IDataContext, TValue> myFTryEvaluate;
    [CanBeNull] readonly TValue myValue;
    protected double myPriority;

    readonly Func<IDataContext, JetTuple<TValue, bool>> myFTryEvaluateOrMissingValue;

    [NotNull] readonly string myName;

    /// <summary>
    /// Each constructor rejects a null constant, a null source and a name that StringUtil.IsEmpty
    /// reports as empty. It then stores only its own source and leaves the other two null, so
    /// Evaluate picks that source.
    /// </summary>
    public DataRule([NotNull] string name, [NotNull] DataConstant<TValue> dataconstant, [NotNull] TValue value)
    {
      if (dataconstant == null)
        throw new ArgumentNullException("dataconstant");
      if (value == null)
        throw new ArgumentNullException("value");
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");
      myName = name;
      myDataConstant = dataconstant;
      myValue = value;
    }

    public DataRule([NotNull] string name, [NotNull] DataConstant<TValue> dataconstant, [NotNull] Func<IDataContext, TValue> FTryEvaluate)
    {
      if (dataconstant == null)
        throw new ArgumentNullException("dataconstant");
      if (FTryEvaluate == null)
        throw new ArgumentNullException("FTryEvaluate");
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");
      myName = name;
      myDataConstant = dataconstant;
      myFTryEvaluate = FTryEvaluate;
    }

    public DataRule([NotNull] string name, [NotNull] DataConstant<TValue> dataconstant, [NotNull] Func<IDataContext, JetTuple<TValue, bool>> FTryEvaluateOrMissingValue)
    {
      if (dataconstant == null)
        throw new ArgumentNullException("dataconstant");
      if (FTryEvaluateOrMissingValue == null)
        throw new ArgumentNullException("FTryEvaluateOrMissingValue");
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");
      myName = name;
      myDataConstant = dataconstant;
      myFTryEvaluateOrMissingValue = FTryEvaluateOrMissingValue;
    }

    public string Name
    {
      get { return myName; }
    }

    IDataConstant IDataRule.OutputType
    {
      get { return myDataConstant; }
    }

    double IDataRule.Priority
    {
      get { return myPriority; }
    }

    /// <summary>
    /// Returns the result of the first source that is set, so a fixed value wins over a function. A
    /// function in myFTryEvaluate may return null, and that null is passed through unchanged.
    /// </summary>
    object IDataRule.Evaluate(IDataContext context)
    {
      if (myValue != null)
        return myValue;

      if (myFTryEvaluate != null)
        return myFTryEvaluate(context);

      if (myFTryEvaluateOrMissingValue != null)
      {
        var tuple = myFTryEvaluateOrMissingValue(context);
        // A null tuple is reported as a NullReferenceException whose message names the delegate,
        // before tuple.A is read.
        if (tuple == null)
        {
          var exception = new NullReferenceException("FTryEvaluateOrMissingValue is expected to always return a non-Null tuple.");
          throw exception;
        }

        // A value paired with a false flag is contradictory: (value, true) returns the value,
        // while (value, false) throws.
        if (tuple.A != null)
        {
          if (tuple.B)
            return tuple.A;

          var exception = new InvalidOperationException("FTryEvaluateOrMissingValue: a non-Null value is provided, but the value-availability flag is not set.");
          throw exception;
        }

        // With no value, the flag decides the result: (null, true) yields Missing.Value and (null,
        // false) yields null.
        return tuple.B ? Missing.Value : null;
      }

      // Reached only if none of the three sources is set, which none of the shown constructors
      // allows.
      throw new InvalidOperationException("Unexpected object state.");
    }
  }

  /// <summary>
  /// The overloads without a list start a new List holding one rule. The extension overloads append
  /// to the given list and return that same list, for example DataRules.AddRule("a", c1,
  /// f).AddRule("b", c2, v).
  /// </summary>
  public static class DataRules
  {
    [NotNull, Pure]
    public static IList<IDataRule> AddRule<TValue>([NotNull] string name, [NotNull] DataConstant<TValue> dataconstant, [NotNull] Func<IDataContext, TValue> FTryEvaluate) where TValue : class
    {
      return new List<IDataRule> {new DataRule<TValue>(name, dataconstant, FTryEvaluate)};
    }

    [NotNull, Pure]
    public static IList<IDataRule> AddRule<TValue>([NotNull] string name, [NotNull] DataConstant<TValue> dataconstant, [NotNull] TValue value) where TValue : class
    {
      return new List<IDataRule> {new DataRule<TValue>(name, dataconstant, value)};
    }

    /// <summary>
    /// Changes the caller's list in place. The checks on name, constant and source happen in the
    /// DataRule constructor, so a bad argument throws before anything is added.
    /// </summary>
    [NotNull]
    public static IList<IDataRule> AddRule<TValue>([NotNull] this IList<IDataRule> thіs,
      [NotNull] string name,
      [NotNull] DataConstant<TValue> dataconstant,
      [NotNull] Func<IDataContext, TValue> FTryEvaluate) where TValue : class
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      thіs.Add(new DataRule<TValue>(name, dataconstant, FTryEvaluate));
      return thіs;
    }

    [NotNull]
    public static IList<IDataRule> AddRule<TValue>([NotNull] this IList<IDataRule> thіs,
      [NotNull] string name,
      [NotNull] DataConstant<TValue> dataconstant,
      [NotNull] TValue value) where TValue : class
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      thіs.Add(new DataRule<TValue>(name, dataconstant, value));
      return thіs;
    }
  }
}
