namespace JetBrains.Application.DataContext
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Threading;
  using JetBrains.Annotations;
  using JetBrains.DataFlow;
  using JetBrains.Threading;
  using JetBrains.Util;
  using JetBrains.Util.dataStructures;

  /// <summary>
  /// DataContext contents.
  /// </summary>
  internal sealed class DataContext : IDataContext
  {
    /// <summary>
    /// <see langword="true"/> to enable trace logging.
    /// </summary>
    // ReSharper disable RedundantAssignment
    // ReSharper disable ConvertToConstant.Global
    internal static readonly bool OptionTrace = Defines.IsModeAssert && false;
    // ReSharper restore ConvertToConstant.Global
    // ReSharper restore RedundantAssignment

    readonly Lifetime myLifetime;

    /// <summary>
    /// The first four cached constants live in fixed fields, so a small context needs no
    /// dictionary. All lookups compare constants by reference.
    /// </summary>
    IDataConstant myCachedValue0_Constant;
    IDataConstant myCachedValue1_Constant;
    IDataConstant myCachedValue2_Constant;
    IDataConstant myCachedValue3_Constant;

    /// <summary>
    /// A cached NULL reads back the same as a miss in CachedValues_TryGetValue. A constant whose
    /// value is NULL is therefore evaluated again on each request.
    /// </summary>
    object myCachedValue0_Value;
    object myCachedValue1_Value;
    object myCachedValue2_Value;
    object myCachedValue3_Value;

    // Assume this contains items only after the first four.
    Dictionary<IDataConstant, object> myCachedValuesTail;

    /// <summary>
    /// The rule set is built once in the constructor and is not re-read while the context lives.
    /// </summary>
    readonly Evaluator myDataRules;
    /// <summary>
    /// These two parallel lists form the stack of constants being evaluated. The flag at an index
    /// is set when a nested request for that constant hit recursion.
    /// </summary>
    readonly IList<IDataConstant> myDataConstantsInUse_Constant = new List<IDataConstant>(4);
    readonly IList<bool> myDataConstantsInUse_Flag = new List<bool>(4);

    /// <summary>
    /// This is the creating thread; DoGetData throws on any other thread.
    /// </summary>
    [NotNull] public readonly Thread Thread = Thread.CurrentThread;

    /// <summary>
    /// Used in logging calls for troubleshooting purposes.
    /// </summary>
    readonly string myDebugInstanceId = "";



    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="lifetime">Context lifetime.</param>
    /// <param name="datarulesPlain">Plain list of exclusively owned data rules (read on <param name="lifetime">lifetime</param> start, not updated).</param>
    /// <param name="datarulesSorted">List with constant keys and ValuesList of data rules contributing values to that constant, sorted by <see cref="IDataRule.Priority"/>, fixed on init, not updated.</param>
    internal DataContext([NotNull] Lifetime lifetime, IEnumerable<IDataRule> datarulesPlain = null, OneToListMap<IDataConstant, IDataRule> datarulesSorted = null)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      myLifetime = lifetime;

      if (OptionTrace)
      {
        myDebugInstanceId = StringUtil.GenerateRandomName(4);
        lifetime.AddBracket(
          () => Logger.LogMessage("[DataContext({0})]: Created.", myDebugInstanceId),
          () => Logger.LogMessage("[DataContext({0})]: Terminated.", myDebugInstanceId));
      }

      myDataRules = new Evaluator(datarulesPlain, datarulesSorted, myDebugInstanceId);
    }



    /// <summary>
    /// Returns an object associated with the specified constant (or NULL).
    /// </summary>
    /// <param name="constant">Constant to get.</param>
    internal object DoGetData([NotNull] IDataConstant constant)
    {
      if (constant == null)
        throw new ArgumentNullException("constant");
      if (myDataRules.IsEmpty)
        return null;

      // The thread check comes after the empty check, so an empty context answers NULL on any
      // thread.
      if (Thread != Thread.CurrentThread)
        throw new ThreadAccessException(Thread);

      var v = CachedValues_TryGetValue(constant);
      if (v != null)
        return v;

      // If the constant is already on the stack, a rule has asked for its own constant, directly
      // or through others. This inner request yields NULL and flags the outer frame.
      for (var i = 0; i < myDataConstantsInUse_Constant.Count; i++)
      {
        if (myDataConstantsInUse_Constant[i] != constant)
          continue;

        myDataConstantsInUse_Flag[i] = true;
        Trace(myDebugInstanceId, constant, "Recursion detected on this constant, yielding NULL.");
        return null;
      }

      // The constant is pushed before evaluation so nested DoGetData calls see it as in use.
      myDataConstantsInUse_Constant.Add(constant);
      myDataConstantsInUse_Flag.Add(false);

      object value = null;
      try
      {
        try
        {
          // Exceptions from the rules are logged, not passed to the caller, and the value stays
          // NULL.
          value = myDataRules.TryEvaluateDataRules(constant, this);
        }
        catch (Exception e)
        {
          var ie = new InvalidOperationException("Failed to evaluate the set of data rules for a constant.", e);
          Logger.LogException(ie);
        }
      }
      finally
      {
        // The pop runs in finally so the stack stays balanced even when evaluation throws. Nested
        // calls have already popped their own entries, so the top must be this constant.
        var index = myDataConstantsInUse_Constant.Count;
        if (index == 0)
          throw new InvalidOperationException("Recursion list unbalanced, must not be empty.");

        if (myDataConstantsInUse_Constant[index - 1] != constant)
          throw new InvalidOperationException(string.Format
            ("Recursion list unbalanced, last item expected to be {0} but it's {1}.", constant, myDataConstantsInUse_Constant.Last()));

        myDataConstantsInUse_Constant.RemoveAt(index - 1);
        myDataConstantsInUse_Flag.RemoveAt(index - 1);
      }

      // NB: a NULL computed while recursion is registered on the stack must not be cached
      var canBeCached = true;
      // The remaining flags belong to outer frames. If any is set, this NULL may come from a cut
      // recursion and must not stick. Example: A needs B and B needs A. The inner A yields NULL
      // and flags A, so B's NULL is not cached, but A's own result can be cached.
      if (value == null)
      {
        for (var i = 0; i < myDataConstantsInUse_Flag.Count; i++)
        {
          if (!myDataConstantsInUse_Flag[i])
            continue;

          canBeCached = false;
          Trace(myDebugInstanceId, constant, "Recursion was registered on this computation stack at Const({0}), NULL constant value won't be cached.", myDataConstantsInUse_Constant[i].Id);

          break;
        }
      }

      if (canBeCached)
        CachedValues_Set(constant, value);

      return value;
    }

    /// <summary>
    /// Builds a new dictionary from the four slots followed by the tail.
    /// </summary>
    [NotNull]
    private Dictionary<IDataConstant, object> CachedValues_ToDictionarySlow()
    {
      var dictionary = new Dictionary<IDataConstant, object>();
      if (myCachedValue0_Constant != null)
        dictionary[myCachedValue0_Constant] = myCachedValue0_Value;
      if (myCachedValue1_Constant != null)
        dictionary[myCachedValue1_Constant] = myCachedValue1_Value;
      if (myCachedValue2_Constant != null)
        dictionary[myCachedValue2_Constant] = myCachedValue2_Value;

      if (myCachedValue3_Constant != null)
        dictionary[myCachedValue3_Constant] = myCachedValue3_Value;

      if (myCachedValuesTail != null)
        dictionary.AddRange(myCachedValuesTail);

      return dictionary;
    }

    [CanBeNull]
    private object CachedValues_TryGetValue([NotNull] IDataConstant constant)
    {
      if (myCachedValue0_Constant == constant)
        return myCachedValue0_Value;

      if (myCachedValue1_Constant == constant)
        return myCachedValue1_Value;

      if (myCachedValue2_Constant == constant)
        return myCachedValue2_Value;

      if (myCachedValue3_Constant == constant)
        return myCachedValue3_Value;

      if (myCachedValuesTail != null)
      {
        object value;
        myCachedValuesTail.TryGetValue(constant, out value);
        return value;
      }

      return null;
    }

    /// <summary>
    /// Fills the first empty slot, and only after that the tail. Slot entries are never cleared.
    /// </summary>
    private void CachedValues_Set([NotNull] IDataConstant constant, [CanBeNull] object value)
    {
      if (myCachedValue0_Constant == null)
      {
        myCachedValue0_Constant = constant;
        myCachedValue0_Value = value;
        return;
      }

      if (myCachedValue1_Constant == null)
      {
        myCachedValue1_Constant = constant;
        myCachedValue1_Value = value;
        return;
      }

      if (myCachedValue2_Constant == null)
      {
        myCachedValue2_Constant = constant;
        myCachedValue2_Value = value;
        return;
      }

      if (myCachedValue3_Constant == null)
      {
        myCachedValue3_Constant = constant;
        myCachedValue3_Value = value;
        return;
      }

      if (myCachedValuesTail == null)
        myCachedValuesTail = new Dictionary<IDataConstant, object>();

      myCachedValuesTail[constant] = value;
    }

    T IDataContext.GetData<T>(DataConstant<T> dataConstant)
    {
      if (dataConstant == null)
        throw new ArgumentNullException("dataConstant");

      // An outdated context still answers requests; the use is only logged.
      if (myLifetime.IsTerminated)
        Logger.LogException(new ObjectDisposedException(GetType().Name, "The data context is outdated."));

      var value = DoGetData(dataConstant);

      // The evaluator turns values of the wrong type into a stop result, so this cast only
      // receives NULL or a T.
      return (T) value;
    }

    bool IDataContext.IsEmpty
    {
      get
      {
        // A terminated context reports empty, even though GetData still evaluates rules on it.
        if (myLifetime.IsTerminated)
          return true;

        return myDataRules.IsEmpty;
      }
    }

    /// <summary>
    /// For internal use. Writes to trace.
    /// </summary>
    /// <param name="instanceid">This <see cref="DataContext"/> instance id.</param>
    /// <param name="dc">Constant being processed in this log call. May be <see langword="null" />.</param>
    /// <param name="message">Log message.</param>
    /// <param name="args">Log message formatting arguments.</param>
    [StringFormatMethod("message")]
    private static void Trace(string instanceid, [CanBeNull] IDataConstant dc, string message, params object[] args)
    {
      if (!OptionTrace)
        return;

      var dconstname = dc != null ?
        string.Format("Const({0})", dc.Id) :
        "";

      // The argument order places the constant name before the message text.
      Logger.LogMessage(string.Format("[DataContext({0})] {2} {1}", instanceid, args.IsEmpty() ? message : string.Format(message, args), dconstname));
    }

    /// <summary>
    /// Keeps sorted list of plain data rules and allows to evaluate datarule for requested constant.
    /// <see cref="TryEvaluateDataRules"/>.
    /// NB: Class instances of this type must be immutable!!
    /// </summary>
    private class Evaluator
    {
      readonly string myDebugInstanceId;

      [NotNull] readonly IList<IDataRule> myDataRulesPlain;

      /// <summary>
      /// Data rules by constant, each list sorted by <see cref="IDataRule.Priority"/> ascending.
      /// </summary>
      [CanBeNull] readonly OneToListMap<IDataConstant, IDataRule> myDataRulesSorted;

      public readonly bool IsEmpty;

      /// <summary>
      /// .ctor
      /// </summary>
      /// <param name="datarulesPlain">List of plain data rules to use (see <see cref="DataContext"/>), owned exclusively and read whole on ctor, 
      /// copied from passed parameter, should be treated as readonly and not modified after ctor. Can be <see langword="null" />.</param>
      /// <param name="datarulesSorted">List with constant keys and ValuesList of data rules contributing values to that constant,
      /// sorted by <see cref="IDataRule.Priority"/> ascending, read whole on ctor. Can be <see langword="null" />.</param>
      /// <param name="debugInstanceId"><see cref="myDebugInstanceId"/></param>
      public Evaluator(IEnumerable<IDataRule> datarulesPlain = null, OneToListMap<IDataConstant, IDataRule> datarulesSorted = null, string debugInstanceId = "")
      {
        myDebugInstanceId = debugInstanceId;

        // The plain rules are copied, so the caller's sequence is enumerated only once. A null
        // argument becomes a shared empty list.
        myDataRulesPlain = datarulesPlain != null ?
          new List<IDataRule>(datarulesPlain) :
          EmptyList<IDataRule>.InstanceList;

        // The stable sort keeps the caller's order among rules of equal priority, so the earlier
        // rule wins a tie.
        StableSorter.Sort(myDataRulesPlain, myRulePriorityComparer);

        myDataRulesSorted = datarulesSorted;
        // This flag is fixed here. Rules added to the shared sorted map later do not change it.
        IsEmpty = myDataRulesPlain.IsEmpty() && (myDataRulesSorted == null || myDataRulesSorted.Count == 0);
      }



      #region Provider and GetData

      /// <summary>
      /// The order is ascending, so a lower Priority value is evaluated first.
      /// </summary>
      private static readonly JetBrains.Comparer<IDataRule> myRulePriorityComparer = JetBrains.Comparer.Create<IDataRule>((α, β) => α.Priority.CompareTo(β.Priority));

      /// <summary>
      /// Taking all plain data rules (<see cref="myDataRulesPlain"/>) that match the constant and sorted data rules
      /// (<see cref="myDataRulesSorted"/>) for the constant, in ascending order of <see cref="IDataRule.Priority"/>,
      /// skipping rules whose priority is NaN or infinite, returns the first value produced.
      /// <para>
      /// A rule returning NULL does not define the constant. Once a rule returns <see cref="Missing"/>,
      /// rules with a greater priority value are not evaluated and the result is NULL.
      /// </para>
      /// </summary>
      /// <param name="constant">Constant.</param>
      /// <returns>Constant value or NULL.</returns>
      public object TryEvaluateDataRules([NotNull] IDataConstant constant, [NotNull] IDataContext dataContext)
      {
        if (constant == null)
          throw new ArgumentNullException("constant");
        if (dataContext == null)
          throw new ArgumentNullException("dataContext");

        DataContext.Trace(myDebugInstanceId, constant, "Evaluation requested.");

        var plains = myDataRulesPlain;
        var sorted = myDataRulesSorted != null ? myDataRulesSorted[constant] : OneToListMap<IDataConstant, IDataRule>.ValueCollection.Empty;

        // once a rule returns Missing, rules with a greater priority value are not evaluated
        var highestNanInfPriority = double.MaxValue;

        var ip = 0; // index in plain data
        var ic = 0; // index in constant-specific data
        // This is a two-way merge of the plain list and the per-constant list, both sorted
        // ascending. Rules with NaN or infinite priority are skipped in both lists.
        while (ip < plains.Count || ic < sorted.Count)
        {
          // find plain data rule
          for (; ip < plains.Count; ip++)
          {
            if (plains[ip].OutputType == constant && !plains[ip].Priority.IsNanOrInf())
              break;
          }

          // find constant-specific data rule
          for (; ic < sorted.Count && sorted[ic].Priority.IsNanOrInf(); ic++)
          { }

          if (ip >= plains.Count && ic >= sorted.Count)
            break;

          var ppr = ip < plains.Count ? plains[ip].Priority : double.MaxValue;
          var pik = ic < sorted.Count ? sorted[ic].Priority : double.MaxValue;
          IDataRule rule;
          // When priorities are equal, the plain rule runs before the sorted one.
          if (ppr <= pik)
            rule = plains[ip++];
          else
            rule = sorted[ic++];

          object val = null;
          try
          {
            if (rule == null)
              throw new InvalidOperationException("The rule in the rules list is a Null reference.");

            // After a Missing result, rules of the same priority still run, and the first rule
            // with a greater value ends the search with NULL. Example: Missing at 10, the next
            // rule at 10 still runs, and a rule at 11 returns NULL.
            if (rule.Priority > highestNanInfPriority)
            {
              DataContext.Trace(myDebugInstanceId, constant, "One of the rules returned VT_ERROR/DISP_E_PARAMNOTFOUND, none of the rules of the same priority could produced the constant, skipping rules of lower priorities.");
              DataContext.Trace(myDebugInstanceId, constant, "Evaluation completed, NULL result.");
              return null;
            }

            DataContext.Trace(myDebugInstanceId, constant, "Evaluating data rule {0}.", rule.Name);

            val = rule.Evaluate(dataContext);

            DataContext.Trace(myDebugInstanceId, constant, "Done evaluating data rule {0}. Result “{1}” ({2}).", rule.Name, val, val != null ? val.GetType().Name : "NULL");

            // Missing.Value means stop after this priority, while NULL only means this rule gives
            // no value.
            if (val != null && val != Missing.Value)
            {
              if (!constant.Type.IsInstanceOfType(val))
              {
                var type = val.GetType();
                val = Missing.Value;
                // The value is set to Missing before the throw. The catch then logs the mismatch,
                // and the rule acts as if it had returned Missing.
                TryEvaluateDataRules_ThrowDataRuleConstantMismatch(constant, type);
              }
            }
          }
          catch (Exception e)
          {
            // Any other exception leaves val NULL, so evaluation moves on to the next rule.
            var ie = new InvalidOperationException("Failed to evaluate the data rule.", e);
            Logger.LogException(ie);
          }

          if (val == null)
            continue; // NULL - not defined by that rule

          if (val != Missing.Value)
          {
            DataContext.Trace(myDebugInstanceId, constant, "Evaluation completed, constant value is {0}.", val);
            return val; // value has been found
          }

          DataContext.Trace(myDebugInstanceId, constant, "Rule returned VT_ERROR/DISP_E_PARAMNOTFOUND, completing rules of the same priority, rules of lower priorities will not be processed.");
          highestNanInfPriority = rule.Priority;
        }

        DataContext.Trace(myDebugInstanceId, constant, "Evaluation completed, NULL result.");

        return null;
      }

      private static void TryEvaluateDataRules_ThrowDataRuleConstantMismatch(IDataConstant constant, Type typeActual)
      {
        var ie = new InvalidOperationException("The type of data returned by the data rule does not match the rule output type.");
        throw ie;
      }

      #endregion
    }
  }
}
