namespace JetBrains.Util.Reflection
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Reflection;
  using System.Reflection.Emit;
  using System.Security.Policy;
  using Annotations;
  using JetBrains.Reflection;

  /// <summary>
  /// Generates dynamic methods whose names annotate the call stack.
  /// </summary>
  public static class CallStackAnnotation
  {
    /// <summary>
    /// Maps an instance-method request to its bound delegate. Every read and write takes a lock on
    /// this dictionary, because callers can run on different threads.
    /// </summary>
    private static readonly Dictionary<InstanceMethodKey, Delegate> myMapInstanceMethods = new Dictionary<InstanceMethodKey, Delegate>();

    /// <summary>
    /// Maps a type-and-method name pair to its Action&lt;Action&gt; wrapper, so one pair emits only
    /// one type.
    /// </summary>
    private static readonly Dictionary<Pair<string, string>, Action<Action>> myMapActions = new Dictionary<Pair<string, string>, Action<Action>>();

    /// <summary>
    /// Maps a delegate request to its generated wrapper. Equality on the key compares the generic
    /// argument types element by element.
    /// </summary>
    private static readonly Dictionary<DelegateKey, Delegate> myMapDelegates = new Dictionary<DelegateKey, Delegate>();

    /// <summary>
    /// Number of types defined so far for each requested type name.
    /// </summary>
    /// <remarks>
    /// Types in the dynamic module must have unique names, so a repeated name gets a hexadecimal suffix
    /// in the form of <code>"type-name #hexed-key"</code>.
    /// </remarks>
    private static readonly Dictionary<string, int> myMapDefinedTypeNames = new Dictionary<string, int>();

    /// <summary>
    /// Name of the delegate invocation method.
    /// </summary>
    private static readonly string MethodNameInvoke = "Invoke";

    /// <summary>
    /// Created lazily by GetModule. Every generated annotation type in this class is defined in
    /// this one module.
    /// </summary>
    private static ModuleBuilder myModule;

    // <i>Dynamic module</i> of this class' <i>dynamic assembly</i>.
    private static ModuleBuilder GetModule()
    {
      // The final true argument to DefineDynamicAssembly is isSynchronized, which makes the module
      // builder serialize its own operations. Two threads arriving here at once could each create
      // an assembly, and then the later assignment wins.
      return myModule ?? (myModule = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("CallStackAnnotation"), AssemblyBuilderAccess.Run, null, null, null, null, null, true).DefineDynamicModule("CallStackAnnotation"));
    }

    /// <summary>
    /// Creates a delegate that calls an instance method through a dynamically generated method, which shows up in the call stack.
    /// </summary>
    /// <param name="typeTargetMethodOwner">
    /// Type that owns the <i>Target</i> method.
    /// </param>
    /// <param name="sTargetMethodName">
    /// <i>Target</i> method's name.
    /// </param>
    /// <param name="sStackFrameText">
    /// Call stack annotation: <c>First</c> is the name of the generated type, <c>Second</c> is the name of the generated method.
    /// </param>
    /// <param name="typeParamsExceptThis">
    /// <i>Target</i>'s parameter types, except "this".
    /// </param>
    /// <param name="typeRetVal">
    /// <i>Target</i> method's return value type. Use <c>null</c> if there's no return value.
    /// </param>
    /// <returns>
    /// Delegate that takes the owner object as its first parameter, followed by the target's parameters.
    /// </returns>
    public static Delegate AnnotateInstanceMethod(
      System.Type typeTargetMethodOwner,
      string sTargetMethodName,
      Pair<string, string> sStackFrameText,
      System.Type[] typeParamsExceptThis,
      [CanBeNull] System.Type typeRetVal)
    {
      // ReSharper disable AccessToModifiedClosure
      var key = new InstanceMethodKey
        {
          TargetMethodOwnerType = typeTargetMethodOwner,
          TargetMethodName = sTargetMethodName,
          StackFrameText = sStackFrameText,
          ParamsExceptThis = typeParamsExceptThis,
          RetVal = typeRetVal
        };

      // The cache is checked under the lock, but the emit step runs outside it. Two threads with
      // the same key can therefore both emit a type, and the second store replaces the first
      // delegate.
      Delegate dRes;
      lock (myMapInstanceMethods)
      {
        // A hit returns the delegate built earlier, so repeated calls emit nothing new.
        if (myMapInstanceMethods.TryGetValue(key, out dRes))
        {
          return dRes;
        }
      }

      // The emit step runs without holding the lock, so one slow emission does not block lookups
      // for other keys.
      dRes = AnnotateInstanceMethod_EmitDynamicAssembly(
        typeTargetMethodOwner, sTargetMethodName, sStackFrameText, typeParamsExceptThis, typeRetVal);

      // Writing with the indexer rather than Add means a concurrent duplicate overwrites the entry
      // instead of throwing.
      lock (myMapInstanceMethods)
      {
        myMapInstanceMethods[key] = dRes;
        return dRes;
      }

      // ReSharper restore AccessToModifiedClosure
    }

    /// <summary>
    /// Generates a delegate of type <c>Action&lt;Action&gt;</c> which invokes the passed action through a dynamically generated method,
    /// so that the call shows up in the call stack under the given name.
    /// </summary>
    /// <param name="stackFrameText">
    /// Call stack annotation: <c>First</c> is the name of the generated type, <c>Second</c> is the name of the generated method.
    /// </param>
    /// <returns>
    /// Cached <c>Action&lt;Action&gt;</c> delegate bound to the generated method.
    /// </returns>
    public static Action<Action> AnnotateAction(Pair<string, string> stackFrameText)
    {
      // Pair is used directly as the key, so its equality and hashing decide whether two
      // annotations are treated as the same.
      var key = stackFrameText;
      lock (myMapActions)
      {
        Action<Action> aRes;
        if (myMapActions.TryGetValue(key, out aRes))
        {
          return aRes;
        }
      }

      // The emit step runs outside the lock. A race between two threads may define two types, and
      // the second gets a " #1" suffix from DefineType.
      var dynAction = AnnotateAction_EmitDynamicAssembly(stackFrameText);
      lock (myMapActions)
      {
        myMapActions[key] = dynAction;
        return dynAction;
      }
    }

    /// <summary>
    /// Constructs an annotated delegate with the help of a dynamically generated type, which wraps an invocation
    /// of the passed delegate. The resulting delegate is cached.
    /// </summary>
    /// <param name="sStackFrameText">
    /// Stack frame text.
    /// </param>
    /// <param name="isWithReturnValue">
    /// Returns value or not.
    /// </param>
    /// <param name="typeGenericParamsForDelegateInstantiation">
    /// Generic type parameters for delegate instiation.
    /// </param>
    /// <param name="FCreateParamsAndRetVal">
    /// Builds parameter types and return value type from the generic type parameters.
    /// </param>
    /// <returns>
    /// Generated delegate.
    /// </returns>
    public static Delegate AnnotateDelegate(Pair<string, string> sStackFrameText, bool isWithReturnValue, 
      Type[] typeGenericParamsForDelegateInstantiation, Func<Type[], Type[]> FCreateParamsAndRetVal)
    {
      // The key leaves out the factory delegate. Two calls with the same names, flag and generic
      // arguments but different factories share one cached result.
      var key = new DelegateKey
        {
          StackFrameText = sStackFrameText,
          IsWithReturnValue = isWithReturnValue,
          GenericParamsForDelegateInstantiation = typeGenericParamsForDelegateInstantiation
        };
      lock (myMapDelegates)
      {
        Delegate del;
        if (myMapDelegates.TryGetValue(key, out del))
        {
          return del;
        }
      }

      var dRes = AnnotateDelegate_EmitDynamicAssembly(
        sStackFrameText, typeGenericParamsForDelegateInstantiation, isWithReturnValue, FCreateParamsAndRetVal);
      // The last writer wins, for the same reason as in the other caches.
      lock (myMapDelegates) myMapDelegates[key] = dRes;
      return dRes;
    }

    /// <summary>
    /// Construct a delegate over a <c>DynamicMethod</c> which calls <i>TargetMethod</i>, where "this" serves the role of the 1st param.
    /// </summary>
    /// <param name="typeTargetMethodOwner">Type of owner of <i>TargetMethod</i>, for which an annotated delegate must be produced.</param>
    /// <param name="sTargetMethodName">Name of <i>TargetMethod</i>, for which an annotated delegate must be produced.</param>
    /// <param name="sStackFrameText">Name of the dynamic method.</param>
    /// <param name="typeParamsExceptThis">Array of parameters, except <c>this</c>.</param>
    /// <param name="typeRetVal">Return value's type. Can be null if there's no return value.</param>
    /// <returns>A delegate that calls <i>TargetMethod</i>.</returns>
    private static Delegate AnnotateInstanceMethod_Emit(
      System.Type typeTargetMethodOwner,
      string sTargetMethodName,
      string sStackFrameText,
      System.Type[] typeParamsExceptThis,
      System.Type typeRetVal)
    {
      // The owner type becomes parameter 0, so the static method receives the instance as an
      // ordinary argument. For example, an owner Foo with parameters (int) gives the signature
      // (Foo, int).
      var typeMethodParams = CollectionUtil.Concat(new[] { typeTargetMethodOwner }, typeParamsExceptThis).ToArray();
      // The owner type and the final true (skipVisibility) let the method body reach non-public
      // members of the owner.
      var dynmethod = new DynamicMethod(sStackFrameText,
        MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static,
        CallingConventions.Standard,
        typeRetVal,
        typeMethodParams,
        typeTargetMethodOwner,
        true);

      // Generate code: load all arguments, call the target method, return.
      var ilgen = dynmethod.GetILGenerator();
      // Parameter 0 is the owner instance, so the count is the target's parameter count plus one.
      var nArgsToLoad = typeMethodParams.Length;
      if (nArgsToLoad >= 1)
      {
        // The first four arguments use the short ldarg_0 through ldarg_3 forms, which take no
        // operand.
        ilgen.Emit(OpCodes.Ldarg_0);
      }
      if (nArgsToLoad >= 2)
      {
        ilgen.Emit(OpCodes.Ldarg_1);
      }
      if (nArgsToLoad >= 3)
      {
        ilgen.Emit(OpCodes.Ldarg_2);
      }
      if (nArgsToLoad >= 4)
      {
        ilgen.Emit(OpCodes.Ldarg_3);
      }
      // ldarg.s takes a one-byte index, so it can only reach arguments 4 through 255.
      for (var i = 4; i < nArgsToLoad && i < 256 /* opcode access limitation */; i++)
      {
        ilgen.Emit(OpCodes.Ldarg_S, (byte)i);
      }
      // Arguments from index 256 up need the full ldarg opcode.
      for (var i = 256; i < nArgsToLoad; i++)
      {
        ilgen.Emit(OpCodes.Ldarg, i);
      }

      // Callvirt dispatches virtually and throws on a null instance. ExactBinding requires the
      // parameter types to match exactly. If no method matches, GetMethod returns null and Emit is
      // handed a null method.
      ilgen.Emit(OpCodes.Callvirt, typeTargetMethodOwner.GetMethod(
        sTargetMethodName,
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.ExactBinding,
        null,
        typeParamsExceptThis,
        EmptyArray<ParameterModifier>.Instance));

      ilgen.Emit(OpCodes.Ret);
      // The delegate type is Action or Func over the full parameter list, including the owner.
      return dynmethod.CreateDelegate(ConstructDelegateType(typeMethodParams, typeRetVal));
    }

    /// <summary>
    /// Create a dynamic type with a static method which calls <i>TargetMethod</i> on the object passed as its first parameter,
    /// and bind a delegate to that method.
    /// </summary>
    /// <param name="typeTargetMethodOwner">Type of owner of <i>TargetMethod</i>, for which an annotated delegate must be produced.</param>
    /// <param name="sTargetMethodName">Name of <i>TargetMethod</i>, for which an annotated delegate must be produced.</param>
    /// <param name="sStackFrameText">Names of the generated type and method to display in CallStack.</param>
    /// <param name="typeParamsExceptThis">Array of parameters, except <c>this</c>.</param>
    /// <param name="typeRetVal">Return value's type.
    /// <para>Can be <c>null</c> if there's no return value.</para></param>
    /// <returns>A delegate that calls <i>TargetMethod</i> through the annotated method.</returns>
    private static Delegate AnnotateInstanceMethod_EmitDynamicAssembly(
      System.Type typeTargetMethodOwner,
      string sTargetMethodName,
      Pair<string, string> sStackFrameText,
      System.Type[] typeParamsExceptThis,
      System.Type typeRetVal)
    {
      // The same method signature construction logic applies to this overload as it does to the other AnnotateInstanceMethod_Emit()
      var typeMethodParams = CollectionUtil.Concat(new[] { typeTargetMethodOwner }, typeParamsExceptThis).ToArray();

      // Create a dyn class
      var dClass = DefineType(sStackFrameText.First);

      // Create a dyn method in that class.
      var dMethod = dClass.DefineMethod(sStackFrameText.Second,
        MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static,
        CallingConventions.Standard,
        typeRetVal,
        typeMethodParams);

      // The stack-frame names come from the type and method defined here, not from a
      // DynamicMethod.
      var iLGenerator = dMethod.GetILGenerator();

      // Emit code
      Ldarg(iLGenerator, typeMethodParams.Length);

      // The first loaded argument acts as "this" for the callvirt.
      iLGenerator.Emit(OpCodes.Callvirt, typeTargetMethodOwner.GetMethod(
        sTargetMethodName,
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.ExactBinding,
        null,
        typeParamsExceptThis,
        EmptyArray<ParameterModifier>.Instance));

      iLGenerator.Emit(OpCodes.Ret);

      // Create the type.
      var dynType = dClass.CreateType();
      // The lookup is by name. This works because the type defined just above holds only this one
      // method.
      var dInvokeMethod = dynType.GetMethod(dMethod.Name);

      // Bind a delegate to the dyn method.
      var dynDelegate = Delegate.CreateDelegate(ConstructDelegateType(typeMethodParams, typeRetVal), dInvokeMethod, true);

      // The last argument of CreateDelegate, throwOnBindFailure, was set to true, so a signature
      // mismatch throws instead of returning null.
      return dynDelegate;
    }

    /// <summary>
    /// Loads ("pushes") the method parameters onto the stack.
    /// </summary>
    /// <param name="ilgen"><c>IlGenerator</c> object, belonging to the IL-generated method of <see cref="System.Reflection.Emit.MethodBuilder"/> object.</param>
    /// <param name="nArgsToLoad">Number of <i>total</i> arguments (parameters) to be loaded by <c>ldarg</c> statements.
    /// Arguments will be loaded in sequential order, starting from 0.</param>
    public static void Ldarg(ILGenerator ilgen, int nArgsToLoad)
    {
      // Pushes arguments 0 through nArgsToLoad-1 in order. A count of 0 or less emits nothing.
      if (nArgsToLoad >= 1)
      {
        ilgen.Emit(OpCodes.Ldarg_0);
      }
      if (nArgsToLoad >= 2)
      {
        ilgen.Emit(OpCodes.Ldarg_1);
      }
      if (nArgsToLoad >= 3)
      {
        ilgen.Emit(OpCodes.Ldarg_2);
      }
      if (nArgsToLoad >= 4)
      {
        ilgen.Emit(OpCodes.Ldarg_3);
      }
      // The one-byte operand of ldarg.s limits this loop to indices below 256.
      for (var i = 4; i < nArgsToLoad && i < 256 /* opcode access limitation */; i++)
      {
        ilgen.Emit(OpCodes.Ldarg_S, (byte)i);
      }
      // Indices of 256 and above use the ldarg form with a full index operand.
      for (var i = 256; i < nArgsToLoad; i++)
      {
        ilgen.Emit(OpCodes.Ldarg, i);
      }
    }

    /// <summary>
    /// Emits IL and dynamically creates a MSIL method to wrap a call on <c>Action&lt;Action&gt;</c>.
    /// </summary>
    /// <param name="sStackFrameText">
    /// Names of the generated type and method.
    /// </param>
    /// <returns>
    /// Dynamically created delegate, accepting an Action as parameter.
    /// </returns>
    private static Action<Action> AnnotateAction_EmitDynamicAssembly(
      Pair<string, string> sStackFrameText)
    {
      // The generated method takes the action as its only argument and returns void.
      var aParams = new[] { typeof(Action) };

      // Create class
      var dClass = DefineType(sStackFrameText.First);

      // Create method
      var dMethod = dClass.DefineMethod(sStackFrameText.Second,
        MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static,
        CallingConventions.Standard,
        null,
        aParams);

      var iLGenerator = dMethod.GetILGenerator();

      // Loads the action and calls its Invoke. The call opcode does not check for null, so a null
      // action fails inside Invoke.
      iLGenerator.Emit(OpCodes.Ldarg_0);
      iLGenerator.Emit(OpCodes.Call, GetActionInvoke());
      iLGenerator.Emit(OpCodes.Ret);

      // Create the type.
      var dynType = dClass.CreateType();
      // The lookup is by name, which finds the only method on the type.
      var dInvokeMethod = dynType.GetMethod(dMethod.Name);

      // Bind a delegate to the dyn method.
      var dynAction = (Action<Action>)Delegate.CreateDelegate(typeof(Action<Action>), dInvokeMethod, true);

      // Calling the result runs the action with the annotated method as the frame just above it.
      return dynAction;
    }

    /// <summary>
    /// Emit a method, which mirrors call to invocation of the passed delegate
    /// </summary>
    /// <param name="sStackFrameText">
    /// Names of the generated type and method.
    /// </param>
    /// <param name="typeGenericParamsForDelegateInstantiation">
    /// Generic type parameters for delegate instantiation.
    /// </param>
    /// <param name="isWithReturnValue">
    /// Delegate has returns value flag.
    /// </param>
    /// <param name="fCreateParamsAndRetVal">
    /// Builds parameter types and return value type from the generic type parameters.
    /// </param>
    /// <returns>
    /// Generated delegate.
    /// </returns>
    private static Delegate AnnotateDelegate_EmitDynamicAssembly(
      Pair<string, string> sStackFrameText,
      Type[] typeGenericParamsForDelegateInstantiation,
      bool isWithReturnValue,
      Func<Type[], Type[]> fCreateParamsAndRetVal)
    {
      // Create class
      var dClass = DefineType(sStackFrameText.First);

      // Create method
      var dMethod = dClass.DefineMethod(
        sStackFrameText.Second,
        MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static,
        CallingConventions.Standard);

      // The generated method gets as many generic parameters as the delegate instantiation has.
      var aGenericParams = typeGenericParamsForDelegateInstantiation.Length > 0
        ? dMethod.DefineGenericParameters(Enumerable.Range(0, typeGenericParamsForDelegateInstantiation.Length).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray())
        : EmptyArray<GenericTypeParameterBuilder>.Instance;

      // The factory runs twice: once over the method's own generic placeholders to build the
      // emitted signature, and once over the concrete types to build the delegate that is bound.
      var typeMethodParamsAndRetValGeneric = fCreateParamsAndRetVal(aGenericParams);
      var typeMethodParamsAndRetval = fCreateParamsAndRetVal(typeGenericParamsForDelegateInstantiation);

      // Action<T1, ...> parameters except return value
      var typeMethodParamsGenericExceptRetval = typeMethodParamsAndRetValGeneric.Take(typeMethodParamsAndRetValGeneric.Length - isWithReturnValue.ToInt()).ToArray();
      // When there is a return value, it is the last element and is dropped here. For example,
      // [int, string] with a return value leaves [int].
      var typeMethodParamsExceptRetval = typeMethodParamsAndRetval.Take(typeMethodParamsAndRetval.Length - isWithReturnValue.ToInt()).ToArray();

      // Action<TAction<T1, ...>, T1, ...>
      var typeActionGeneric = ConstructDelegateType(typeMethodParamsAndRetValGeneric, isWithReturnValue);
      // The inner delegate type covers all elements, with the last one as the return type when the
      // flag is set.
      var typeAction = ConstructDelegateType(typeMethodParamsAndRetval, isWithReturnValue);

      // Action<TAction<T1>, T1> arguments
      var typeOuterMethodParamsGeneric = CollectionUtil.Concat(new[] { typeActionGeneric }, typeMethodParamsGenericExceptRetval).ToArray();
      // The outer method's first parameter is the inner delegate, followed by that delegate's
      // parameters. For example, Func<int,string> leads to (Func<int,string>, int) returning
      // string.
      var typeOuterMethodParams = CollectionUtil.Concat(new[] { typeAction }, typeMethodParamsExceptRetval).ToArray();

      // Action<TAction<T1>, T1> arguments return value
      var typeOuterMethodRetValGeneric = isWithReturnValue ? typeMethodParamsAndRetValGeneric.Last() : null;
      // A null here means the outer delegate is an Action.
      var typeOuterMethodRetVal = isWithReturnValue ? typeMethodParamsAndRetval.Last() : null;

      // The signature is set only now, because the generic parameters it uses had to be defined
      // first.
      dMethod.SetParameters(typeOuterMethodParamsGeneric);
      dMethod.SetReturnType(typeOuterMethodRetValGeneric);
      
      var iLGenerator = dMethod.GetILGenerator();

      // Emit code
      Ldarg(iLGenerator, typeOuterMethodParamsGeneric.Length);

      // TypeBuilder.GetMethod maps Invoke from the open generic definition onto the instantiation
      // built over the placeholders. Calling GetMethod directly on a type built from generic
      // builders fails.
      var kGenericActionInvoke = TypeBuilder.GetMethod(typeActionGeneric, typeActionGeneric.GetGenericTypeDefinition().GetMethod(MethodNameInvoke, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
      // Argument 0 is the inner delegate, so it serves as the target of Invoke. The remaining
      // arguments are forwarded unchanged.
      iLGenerator.EmitCall(OpCodes.Call, kGenericActionInvoke, null);

      iLGenerator.Emit(OpCodes.Ret);

      // Create the type.
      var dynType = dClass.CreateType();
      // The method is generic when placeholders were defined. It is closed over the caller's types
      // before being bound.
      var dInvokeMethod = dynType.GetMethod(dMethod.Name);
      var kDelegate = typeGenericParamsForDelegateInstantiation.Length > 0
        ? dInvokeMethod.MakeGenericMethod(typeGenericParamsForDelegateInstantiation)
        : dInvokeMethod;

      // Bind a delegate to the dyn method.
      var dynDelegate = Delegate.CreateDelegate(ConstructDelegateType(typeOuterMethodParams, typeOuterMethodRetVal), kDelegate, true);
      // A signature mismatch throws, because throwOnBindFailure was set to true.
      return dynDelegate;
    }

    /// <summary>
    /// Slow code to obtain the <code>MethodInfo</code>.
    /// </summary>
    /// <returns>
    /// <code>MethodInfo</code> object for <code>Action&lt;&gt;</code> delegate.
    /// </returns>
    private static MethodInfo GetActionInvoke()
    {
      // The first call looks up and stores the parameterless Invoke. A race between threads only
      // repeats the same lookup.
      return myActionInvoke ?? (myActionInvoke = typeof(Action).GetMethod(MethodNameInvoke, BindingFlags.Instance | BindingFlags.Public, null, EmptyArray<System.Type>.Instance, EmptyArray<ParameterModifier>.Instance));
    }

    /// <summary>
    /// Cached <code>MethodInfo</code> object for <code>Action&lt;&gt;</code> delegate.
    /// </summary>
    private static MethodInfo myActionInvoke;

    /// <summary>
    /// Build a new type in scope of our DynamicModule.
    /// </summary>
    /// <param name="sTypeName">
    /// A <i>would-be</i> name of the type.
    /// </param>
    /// <returns>
    /// Newly defined TypeBuilder in scope of our dynamic module.
    /// </returns>
    private static TypeBuilder DefineType(string sTypeName)
    {
      // The count for a name is read and increased under one lock, so each caller gets its own
      // suffix number.
      int key;
      lock (myMapDefinedTypeNames)
      {
        // The first use of a name gets 0 and keeps the name bare. Later uses get 1, 2 and so on.
        key = myMapDefinedTypeNames.TryGetValue(sTypeName, 0);
        myMapDefinedTypeNames[sTypeName] = key + 1;
      }

      // A repeated name gets a unique suffix.
      if (key > 0)
      {
        // The suffix is hexadecimal. For example, the eleventh use of "Foo" becomes "Foo #A".
        sTypeName = string.Format("{0} #{1:X}", sTypeName, key);
      }

      var moduleBuilder = GetModule();

      TypeBuilder tb;
      // The same lock as above serializes DefineType calls made from this class.
      lock (myMapDefinedTypeNames)
      {
        tb = moduleBuilder.DefineType(sTypeName, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
      }

      // Any failure below is logged and the type builder is returned anyway. This step must not
      // stop a type from being defined.
      try
      {
        // Clear the module builder's internal m_TypeBuilderList list so that it doesn't keep growing with every defined type.
        if (myCachedModuleField.First != moduleBuilder || myCachedModuleField.Second == null)
        {
          // The private list is fetched once per module and cached with it. It is fetched again
          // only if the module changes or the earlier lookup returned null.
          myCachedModuleField = Pair.Of(moduleBuilder, moduleBuilder.GetFieldOrPropertyValue<IList>("m_TypeBuilderList"));
        }
        if (myCachedModuleField.Second != null)
        {
          lock (myMapDefinedTypeNames)
          {
            // Clearing the list under the same lock keeps it from running concurrently with
            // DefineType above.
            myCachedModuleField.Second.Clear();
          }
        }
      }
      catch (Exception exc)
      {
        // This code relies on framework internals, so it must never fail.
        Logger.LogExceptionSilently(exc);
      }
      return tb;
    }

    /// <summary>
    /// Module builder and its internal list of type builders.
    /// </summary>
    private static Pair<ModuleBuilder, IList> myCachedModuleField;

    /// <summary>
    /// Constructs a delegate type basing on parameter types and retval type. Used with Emit-ted or Reflection-bound methods.
    /// </summary>
    /// <param name="typeMethodParamsAndRetval">Parameter types.
    /// <para>The last element is the return value type when <paramref name="isWithRetval"/> is set.</para></param>
    /// <param name="isWithRetval">if set to <c>true</c> [Includes return value type is last element].</param>
    [NotNull]
    private static System.Type ConstructDelegateType(
      [NotNull] System.Type[] typeMethodParamsAndRetval, bool isWithRetval)
    {
      // An explicit check, because the annotation alone does not stop a null from arriving.
      if (typeMethodParamsAndRetval == null)
      {
        throw new ArgumentNullException("typeMethodParamsAndRetval");
      }

      System.Type typeDelegate;
      if (isWithRetval)
      {
        // This is the count of type arguments including the return type, not the last index.
        var nLastIndex = typeMethodParamsAndRetval.Length;
        switch (nLastIndex)
        {
          case 0:
            // The instance-method path always supplies at least the owner, so there is at least
            // one parameter.
            throw new InvalidOperationException("Cannot have zero params when “this” is amongst them.");
          case 1:
            // A Func needs at least one parameter plus its return type.
            throw new InvalidOperationException("Cannot have one param when “this” and return type are amongst them.");
          case 2:
            typeDelegate = typeof(Func<,>);
            break;
          case 3:
            typeDelegate = typeof(Func<,,>);
            break;
          case 4:
            typeDelegate = typeof(Func<,,,>);
            break;
          case 5:
            typeDelegate = typeof(Func<,,,,>);
            break;
          // More than five type arguments is not supported, which means at most four parameters
          // when there is a return value.
          default:
            throw new InvalidOperationException("Cannot construct a Func delegate with so many type parameters.");
        }
      }
      else
      {
        switch (typeMethodParamsAndRetval.Length)
        {
          case 0:
            throw new InvalidOperationException("Cannot have zero params when “this” is amongst them.");
          case 1:
            typeDelegate = typeof(Action<>);
            break;
          case 2:
            typeDelegate = typeof(Action<,>);
            break;
          case 3:
            typeDelegate = typeof(Action<,,>);
            break;
          case 4:
            typeDelegate = typeof(Action<,,,>);
            break;
          case 5:
            // The five-parameter case uses JetAction<,,,,> rather than an Action type.
            typeDelegate = typeof(JetAction<,,,,>);
            break;
          default:
            throw new InvalidOperationException("Cannot construct an Action delegate with so many type parameters.");
        }
      }

      // Throws if a type cannot be used as a generic argument, for example void.
      return typeDelegate.MakeGenericType(typeMethodParamsAndRetval);
    }

    /// <summary>
    /// Constructs a delegate type with given argument types and an optional return value type.
    /// </summary>
    /// <param name="typeMethodParams">Parameter types.</param>
    /// <param name="typeRetVal">Return value type.</param>
    /// <returns>
    /// A delegate type, which is instantiated from a corresponding Action&lt;T1, T2, ...&gt; or Func&lt;T1, ...&gt; generic type with given parameters. 
    /// </returns>
    [NotNull]
    private static System.Type ConstructDelegateType(
      [NotNull] System.Type[] typeMethodParams, [CanBeNull] System.Type typeRetVal)
    {
      if (typeMethodParams == null)
      {
        throw new ArgumentNullException("typeMethodParams");
      }

      if (typeRetVal == null)
      {
        return ConstructDelegateType(typeMethodParams, false);
      }

      // WhereNotNull drops null entries. Any null parameter type would shift the return type out
      // of the last slot.
      return ConstructDelegateType(CollectionUtil.Concat(typeMethodParams, typeRetVal).WhereNotNull().ToArray(), true);
    }

    /// <summary>
    /// Key for <see cref="myMapInstanceMethods"/>.
    /// </summary>
    private struct InstanceMethodKey
    {
      /// <summary>
      /// Equality compares the parameter types element by element, but not RetVal. Two
      /// overloads with the same name, owner, frame text and arity get separate cache entries.
      /// </summary>
      public bool Equals(InstanceMethodKey other)
      {
        return
          Equals(other.TargetMethodName, this.TargetMethodName) &&
          Equals(other.TargetMethodOwnerType, this.TargetMethodOwnerType) &&
          Equals(other.StackFrameText, this.StackFrameText) &&
          Equals(other.ParamsExceptThis.Length, this.ParamsExceptThis.Length) &&
          ArrayUtil.Equals(other.ParamsExceptThis, this.ParamsExceptThis);
      }

      public override bool Equals(object obj)
      {
        if (object.ReferenceEquals(null, obj))
        {
          return false;
        }
        return obj.GetType() == typeof(InstanceMethodKey) && Equals((InstanceMethodKey)obj);
      }

      public override int GetHashCode()
      {
        unchecked
        {
          // The standard multiply-by-397 and XOR combination over the same fields that Equals
          // uses.
          var result = (this.TargetMethodName != null ? this.TargetMethodName.GetHashCode() : 0);
          result = (result * 397) ^ (this.TargetMethodOwnerType != null ? this.TargetMethodOwnerType.GetHashCode() : 0);
          result = (result * 397) ^ this.StackFrameText.GetHashCode();
          result = (result * 397) ^ (this.ParamsExceptThis != null ? this.ParamsExceptThis.Length.GetHashCode() : 0);
          return result;
        }
      }

      /// <summary>
      /// Type that owns the <i>Target</i> method.
      /// </summary>
      public Type TargetMethodOwnerType;

      public string TargetMethodName;

      public Pair<string, string> StackFrameText;

      public Type[] ParamsExceptThis;

      [CanBeNull]
      public Type RetVal;
    }

    /// <summary>
    /// Key for <see cref="myMapDelegates"/>
    /// </summary>
    private struct DelegateKey
    {
      public bool Equals(DelegateKey other)
      {
        // Parameter arrays are compared element by element only after their lengths match.
        if (other.StackFrameText.Equals(StackFrameText))
        {
          if (other.IsWithReturnValue.Equals(IsWithReturnValue))
          {
            if (other.GenericParamsForDelegateInstantiation.Length.Equals(GenericParamsForDelegateInstantiation.Length))
              return ArrayUtil.Equals(other.GenericParamsForDelegateInstantiation, GenericParamsForDelegateInstantiation);
          }
        }

        return false;
      }

      public override bool Equals(object obj)
      {
        if (object.ReferenceEquals(null, obj))
        {
          return false;
        }
        return obj.GetType() == typeof(DelegateKey) && Equals((DelegateKey)obj);
      }

      public override int GetHashCode()
      {
        unchecked
        {
          var result = StackFrameText.GetHashCode();
          result = (result * 397) ^ IsWithReturnValue.GetHashCode();
          // Hashing only the length and the first type keeps the hash consistent with the
          // element-by-element Equals.
          result = (result * 397) ^ GenericParamsForDelegateInstantiation.Length;
          if (GenericParamsForDelegateInstantiation.Length > 0)
          {
            result = (result * 397) ^ GenericParamsForDelegateInstantiation[0].GetHashCode();
          }
          return result;
        }
      }

      public Pair<string, string> StackFrameText;

      public bool IsWithReturnValue;

      public Type[] GenericParamsForDelegateInstantiation;
    }
  }
}
