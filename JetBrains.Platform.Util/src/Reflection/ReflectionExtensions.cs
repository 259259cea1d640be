/*
 * Reads, writes and invokes members of arbitrary objects by name through reflection, and extracts
 * MemberInfo objects from lambda expression trees. The by-name helpers look members up on the
 * target's runtime type rather than on a declared type. They report a missing member either by
 * throwing or by passing a missing-member exception to an OnError handler, falling back to
 * OnError.Throw where the handler is optional and null. The type walkers list base classes and
 * interfaces breadth-first. The expression helpers unwrap Convert nodes to reach the member or
 * method a lambda names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Util;

// ReSharper disable CheckNamespace
namespace JetBrains.Reflection
{
  // ReSharper restore CheckNamespace
  public static class ReflectionExtensions
  {
    /// <summary>
    /// Looks first for a field visible to Type.GetField(string), which covers public instance and
    /// static fields, and only then for a non-public instance field. A missing field throws here,
    /// with no OnError route. The cast to T is a plain unboxing or reference cast, so a field
    /// holding a value that is not a T throws InvalidCastException.
    /// </summary>
    public static T GetDynamicField<T>([NotNull] this object obj, [NotNull] string sFieldName)
    {
      if (obj == null)
        throw new ArgumentNullException("obj");
      if (sFieldName == null)
        throw new ArgumentNullException("sFieldName");

      var type = obj.GetType();

      var field = type.GetField(sFieldName) ?? type.GetField(sFieldName, BindingFlags.NonPublic | BindingFlags.Instance);
      if (field == null)
        throw new MissingFieldException(type.ToString(), sFieldName);

      return (T) field.GetValue(obj);
    }

    /// <summary>
    /// Uses one lookup over public and non-public instance fields, so unlike the generic overload
    /// it does not find static fields. When the field is missing and the handler returns instead of
    /// throwing, the caller gets null, which looks the same as a field holding null.
    /// </summary>
    public static object GetDynamicField([NotNull] this object obj, [NotNull] string sFieldName, OnError onerror = null)
    {
      if (obj == null)
        throw new ArgumentNullException("obj");
      if (sFieldName == null)
        throw new ArgumentNullException("sFieldName");

      var type = obj.GetType();
      var field = type.GetField(sFieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      if (field == null)
      {
        (onerror ?? OnError.Throw).Handle(new MissingFieldException(type.ToString(), sFieldName));
        return null;
      }

      return field.GetValue(obj);
    }

    /// <summary>
    /// Passing typeof(T) as the return type and an empty index-type array limits the search to a
    /// non-indexed property whose type matches T. A property with the right name but another type
    /// counts as missing, and yields default(T) when the handler does not throw.
    /// </summary>
    public static T GetDynamicProperty<T>([NotNull] this object reflectedObject, [NotNull] string propertyName, OnError onerror = null)
    {
      if (reflectedObject == null) throw new ArgumentNullException("reflectedObject");
      if (propertyName == null) throw new ArgumentNullException("propertyName");

      var type = reflectedObject.GetType();

      var property = type.GetProperty(
                                      propertyName, 
                                      BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                      null,
                                      typeof(T),
                                      EmptyArray<Type>.Instance,
                                      EmptyArray<ParameterModifier>.Instance);
      if (property == null)
      {
        (onerror ?? OnError.Throw).Handle(new MissingMemberException(type.ToString(), propertyName));
        return default(T);
      }

      return (T) property.GetValue(reflectedObject, EmptyArray<object>.Instance);
    }

    /// <summary>
    /// Looks the property up by name alone. If more than one property matches, GetProperty raises
    /// AmbiguousMatchException before the OnError path is reached.
    /// </summary>
    public static object GetDynamicProperty([NotNull] this object reflectedObject, [NotNull] string propertyName, OnError onerror = null)
    {
      if (reflectedObject == null)
        throw new ArgumentNullException("reflectedObject");
      if (propertyName == null)
        throw new ArgumentNullException("propertyName");

      var type = reflectedObject.GetType();
      var property = type.GetProperty(
        propertyName,
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty);
      if (property == null)
      {
        (onerror ?? OnError.Throw).Handle(new MissingMemberException(type.ToString(), propertyName));
        return null;
      }

      return property.GetValue(reflectedObject, EmptyArray<object>.Instance);
    }
    

    /// <summary>
    /// Fields win over properties of the same name. Null comes back both when neither member exists
    /// and when the member holds null, so callers cannot tell the two apart.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static object GetFieldOrPropertyValue(this object host, string fieldName)
    {
      if (host == null)
        throw new ArgumentNullException("host");
      if (fieldName == null)
        throw new ArgumentNullException("fieldName");

      var field = host.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField);
      if (field != null)
        return field.GetValue(host);

      var property = host.GetType().GetProperty(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty);
      if (property != null)
        return property.GetValue(host, EmptyArray<object>.Instance);

      return null;
    }

    /// <summary>
    /// Casts the untyped result directly, unlike InvokeDynamicMethodInfo&lt;T&gt;. A missing member
    /// with a value-type TValue therefore ends in an exception from unboxing null rather than in
    /// default(TValue).
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static TValue GetFieldOrPropertyValue<TValue>(this object host, string fieldName)
    {
      return (TValue) GetFieldOrPropertyValue(host, fieldName);
    }

    /// <summary>
    /// Infers method signature based on the name. If there are more than one method with provided name,
    /// throws Runtime exception.
    /// </summary>
    /// <param name="reflectedObject">The reflected object.</param>
    /// <param name="sMethodName">Name of the method.</param>
    /// <param name="args">The args.</param>
    /// <returns>The value returned by the method.</returns>
    public static object InvokeDynamicMethod([NotNull] this object reflectedObject, [NotNull] string sMethodName, [NotNull] params object[] args)
    {
      if (reflectedObject == null) throw new ArgumentNullException("reflectedObject");
      if (sMethodName == null) throw new ArgumentNullException("sMethodName");
      if (args == null) throw new ArgumentNullException("args");

      var type = reflectedObject.GetType();
      // Overload choice is left to the default binder, which selects among same-named instance
      // methods from the runtime argument values. By-ref parameters write their results back into
      // args.
      return type.InvokeMember(sMethodName, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, reflectedObject, args);
    }

    public static T InvokeDynamicMethodInfo<T>([NotNull] this object reflectedObject, [NotNull] string sMethodName, [NotNull] OnError onerror, [NotNull] params object[] args)
    {
      var ret = InvokeDynamicMethodInfo(reflectedObject, sMethodName, onerror, args);
      // Boxing default(T) stands in for a null result, for example when the method returns null or
      // the handler swallowed a missing-method error. So with T = int the caller gets 0 instead of
      // an exception from unboxing null.
      return (T) (ret ?? (object) default(T));
    }

    /// <summary>
    /// Invokes the public method picked by exact name, then by argument count, then by argument types. Other methods left undetected can be invoked by <see cref="InvokeDynamicMethod"/>. If no single
    /// method is found, a MissingMethodException is passed to <paramref name="onerror"/>.
    /// </summary>
    /// <param name="reflectedObject">The reflected object.</param>
    /// <param name="sMethodName">Name of the method.</param>
    /// <param name="onerror"> </param>
    /// <param name="args">The args.</param>
    /// <returns>The value returned by the method.</returns>
    public static object InvokeDynamicMethodInfo([NotNull] this object reflectedObject, [NotNull] string sMethodName, [NotNull] OnError onerror, [NotNull] params object[] args)
    {
      if (reflectedObject == null) throw new ArgumentNullException("reflectedObject");
      if (sMethodName == null) throw new ArgumentNullException("sMethodName");
      if (onerror == null) throw new ArgumentNullException("onerror");
      if (args == null) throw new ArgumentNullException("args");

      var type = reflectedObject.GetType();
      MethodInfo meth = null;
      // GetMethods() with no flags returns only public methods, instance and static, including
      // inherited ones, so non-public methods are never candidates here.
      var methods = type.GetMethods().Where(m => m.Name==sMethodName).ToList();

      // only one with that name
      if (methods.Count==1)
        meth = methods.Single();

      // try with suitable arg count
      if (meth==null)
      {
        // Each stage narrows the previous stage's list. If no method has args.Length parameters,
        // the list becomes empty and the signature stage cannot recover.
        methods = methods.Where(m => m.GetParameters().Length==args.Length).ToList();
        if (methods.Count==1)
          meth = methods.Single();
      }

      // try with matching signature
      if (meth==null)
      {
        // A null argument is compared as object's type. Example: with public Foo(int) and
        // Foo(string) and args = {"x"}, the name stage keeps both and the count stage keeps both,
        // since each takes one parameter; here only Foo(string) survives.
        methods = methods.Where(m =>
                                 m
                                   .GetParameters()
                                   .Select(par => par.ParameterType)
                                   .EqualEnumerables(args.Select(arg => arg != null ? arg.GetType() : TypeOf.Object))).ToList();
        if (methods.Count==1)
          meth = methods.Single();
      }

      if (meth==null)
      {
        // Reaching here means zero or several candidates remained after all stages. The handler
        // decides whether this throws, and if it returns, the method yields null.
        onerror.Handle(new MissingMethodException(type.ToString(), sMethodName));
        return null;
      }
      
      // Exceptions thrown by the target method surface wrapped in TargetInvocationException, as
      // with any reflective Invoke.
      return meth.Invoke(reflectedObject, args);
    }

    /// <summary>
    /// Thin forwarders that expose StringConversion.ParseInvariantString as extension methods on
    /// string; logger may be null and is passed through unchanged.
    /// </summary>
    public static object ParseInvariantString([NotNull] this string value, [NotNull] Type type, ILogger logger = null)
    {
      return StringConversion.ParseInvariantString(value, type, logger);
    }

    public static T ParseInvariantString<T>([NotNull] this string value, ILogger logger = null)
    {
      return StringConversion.ParseInvariantString<T>(value, logger);
    }

    /// <summary>
    /// The assembly that defines System.Object, read once when the class is initialized.
    /// </summary>
    public static readonly Assembly Mscorlib = TypeOf.Object.Assembly;

    /// <summary>
    /// Reflection set property on <see cref="reflectedObject"/> without it's type set to specified value of <see cref="value"/>
    /// </summary>
    /// <param name="reflectedObject"></param>
    /// <param name="propertyName"></param>
    /// <param name="value"></param>
    public static void SetDynamicProperty([NotNull] this object reflectedObject, [NotNull] string propertyName, object value)
    {
      // There is no OnError route here: a missing or non-settable property makes InvokeMember
      // throw.
      if (reflectedObject == null) throw new ArgumentNullException("reflectedObject");
      if (propertyName == null) throw new ArgumentNullException("propertyName");

      var type = reflectedObject.GetType();
      // Public and non-public instance properties are searched. The value is passed as a
      // one-element argument array.
      type.InvokeMember(propertyName, BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, reflectedObject, new[] {value});
    }

    /// <summary>
    /// Sets the value of a field or property in a similar manner to <see cref="GetDynamicFieldOrProperty(object,string)"/>.
    /// </summary>
    /// <param name="thіs"></param>
    /// <param name="membername"></param>
    /// <param name="value"></param>
    public static void SetDynamicFieldOrProperty([NotNull] this object thіs, [NotNull] string membername, [CanBeNull] object value)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (membername == null) throw new ArgumentNullException("membername");

      var type = thіs.GetType();

      // GetMember filters to fields and properties. The Single overload is handed one message for
      // the no-match case and one for the several-matches case.
      var member = type
        .GetMember(membername, MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .Single(string.Format("The type {0} does not have a member named {1}.", type.Name.QuoteIfNeeded(), membername.QuoteIfNeeded()),
                string.Format("The type {0} has multiple members named {1}.", type.Name.QuoteIfNeeded(), membername.QuoteIfNeeded()));

      // After Single there is exactly one member, so testing fields before properties only picks
      // the right setter and does not choose between candidates.
      if (member is FieldInfo)
      {
        var field = ((FieldInfo) member);
        field.SetValue(thіs, value);
      }
      else if (member is PropertyInfo)
      {
        var prop = ((PropertyInfo) member);
        // A property without a setter makes SetValue throw ArgumentException.
        prop.SetValue(thіs, value, EmptyArray<object>.Instance);
      }
      else
        throw new InvalidOperationException(string.Format("The type {0} has a {2} member named {1} which we don't know how to set.", type.Name.QuoteIfNeeded(), membername.QuoteIfNeeded(), member.MemberType));
    }

    /// <summary>
    /// Gets the value of a field or property in a similar manner to <see cref="SetDynamicFieldOrProperty(object,string,object)"/>.
    /// </summary>
    /// <param name="thіs"></param>
    /// <param name="membername"></param>
    /// <returns></returns>
    public static object GetDynamicFieldOrProperty([NotNull] this object thіs, [NotNull] string membername)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (membername == null) throw new ArgumentNullException("membername");

      var type = thіs.GetType();

      // Resolution mirrors SetDynamicFieldOrProperty. A name with no match, or with several
      // matching fields and properties, fails here instead of returning null as
      // GetFieldOrPropertyValue does.
      var member = type
        .GetMember(membername, MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .Single(string.Format("The type {0} does not have a member named {1}.", type.Name.QuoteIfNeeded(), membername.QuoteIfNeeded()),
                string.Format("The type {0} has multiple members named {1}.", type.Name.QuoteIfNeeded(), membername.QuoteIfNeeded()));

      if (member is FieldInfo)
      {
        var field = ((FieldInfo) member);
        return field.GetValue(thіs);
      }
      else if (member is PropertyInfo)
      {
        var prop = ((PropertyInfo) member);
        // A property without a getter makes GetValue throw ArgumentException.
        return prop.GetValue(thіs, EmptyArray<object>.Instance);
      }
      else
        throw new InvalidOperationException(string.Format("The type {0} has a {2} member named {1} which we don't know how to set.", type.Name.QuoteIfNeeded(), membername.QuoteIfNeeded(), member.MemberType));
    }

    /// <summary>
    /// Forwards to StringConversion.ToInvariantString; logger may be null.
    /// </summary>
    [NotNull]
    public static string ToInvariantString([NotNull] this object value, ILogger logger = null)
    {
      return StringConversion.ToInvariantString(value, logger);
    }

    public static IEnumerable<Type> GetBaseClassesAndInterfaces([NotNull] this Type type)
    {
      // Because this is an iterator, the null check runs on the first MoveNext, not at the call.
      if (type == null)
        throw new ArgumentNullException("type");
      // Breadth-first walk. Each dequeued type contributes its base class and every interface it
      // implements, and the visited set drops types reached again by another path. Example: for
      // class B : A, IX with A deriving from object, the order is A, IX, object.
      var queue = new Queue<Type>();
      queue.Enqueue(type);

      var visited = new HashSet<Type>();

      while (queue.Any())
      {
        var t = queue.Dequeue();
        if (!visited.Add(t))
          continue; // interface derived from other one
        // Comparing with the starting type keeps it out of the results while still expanding its
        // bases and interfaces.
        if (t!=type)
          yield return t;
        if (t.BaseType != null)
          queue.Enqueue(t.BaseType);
        foreach (var iface in t.GetInterfaces())
          queue.Enqueue(iface);
      }
    }

    /// <summary>
    /// Same breadth-first walk as GetBaseClassesAndInterfaces, but it yields the starting type
    /// first, so for class B : A, IX the sequence is B, A, IX, object. For an interface, BaseType
    /// is null and only its inherited interfaces follow.
    /// </summary>
    public static IEnumerable<Type> GetAllAssignableToTypes([NotNull] this Type type)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      var queue = new Queue<Type>();
      queue.Enqueue(type);

      var visited = new HashSet<Type>();

      while (queue.Any())
      {
        var t = queue.Dequeue();
        if (!visited.Add(t))
          continue; // interface derived from other one
        yield return t;
        if (t.BaseType != null)
          queue.Enqueue(t.BaseType);
        foreach (var iface in t.GetInterfaces())
          queue.Enqueue(iface);
      }
    }

    #region GetInstanceMemberName, GetInstanceMember

    /// <summary>
    /// With the Func&lt;TContainingType, object&gt; form, value-type members arrive wrapped in a
    /// Convert node, which GetInstanceMemberCore unwraps.
    /// </summary>
    [NotNull]
    public static string GetInstanceMemberName<TContainingType>([NotNull] this Expression<Func<TContainingType, object>> lambdaexpression)
    {
      if (lambdaexpression == null)
        throw new ArgumentNullException("lambdaexpression");

      return GetInstanceMemberCore(lambdaexpression.Body).Name;
    }

    /// <summary>
    /// Works for static members too, because GetInstanceMemberCore only looks at the member or
    /// method node, not at the instance it is read from.
    /// </summary>
    [NotNull]
    public static string GetStaticMemberName([NotNull] this Expression<Func<object>> lambdaexpression)
    {
      if (lambdaexpression == null)
        throw new ArgumentNullException("lambdaexpression");

      return GetInstanceMemberCore(lambdaexpression.Body).Name;
    }

    [NotNull]
    public static MemberInfo GetInstanceMember<TContainingType>([NotNull] this Expression<Func<TContainingType, object>> lambdaexpression)
    {
      if (lambdaexpression == null)
        throw new ArgumentNullException("lambdaexpression");

      return GetInstanceMemberCore(lambdaexpression.Body);
    }

    [NotNull]
    public static string GetInstanceMemberName<TContainingType, TMemberValue>([NotNull] this Expression<Func<TContainingType, TMemberValue>> lambdaexpression)
    {
      if (lambdaexpression == null)
        throw new ArgumentNullException("lambdaexpression");

      return GetInstanceMemberCore(lambdaexpression.Body).Name;
    }

    [NotNull]
    public static MemberInfo GetInstanceMember<TContainingType, TMemberValue>([NotNull] this Expression<Func<TContainingType, TMemberValue>> lambdaexpression)
    {
      if (lambdaexpression == null)
        throw new ArgumentNullException("lambdaexpression");

      return GetInstanceMemberCore(lambdaexpression.Body);
    }

    /// <summary>
    /// Resolves only the outermost node of a lambda body. x =&gt; x.A.B gives B, x =&gt; x.Run()
    /// gives Run, and Convert nodes are unwrapped. A constant of an enum type gives the public
    /// static field named by the value's ToString. Anything else, such as x =&gt; x.A + 1, is
    /// rejected with ArgumentException.
    /// </summary>
    [NotNull]
    static MemberInfo GetInstanceMemberCore([NotNull] Expression expression)
    {
      if(expression==null)
        throw new ArgumentNullException("expression");

      {
        var memberExpression = expression as MemberExpression;
        if (memberExpression != null)
          return memberExpression.Member;
      }

      {
        var methodExpression = expression as MethodCallExpression;
        if (methodExpression != null)
        {
          var method = methodExpression.Method;
          // A call to Delegate.CreateDelegate, as in a lambda that turns a method group into a
          // delegate, resolves to the first constant MethodInfo among its arguments. The target
          // method is then reported instead of CreateDelegate; without such a constant, the call
          // itself is returned.
          if (method.DeclaringType == typeof(Delegate) && method.ReturnType == typeof(Delegate) && method.Name == "CreateDelegate")
          {
            return
              methodExpression.Arguments.OfType<ConstantExpression>().Select(constexpr => constexpr.Value).OfType<MethodInfo>()
                              .FirstOrDefault() ?? method;
          }
          else
            return method;
        }
      }

      {
        var unaryExpression = expression as UnaryExpression;
        // Only Convert is unwrapped; TypeAs and other unary nodes fall through to the
        // ArgumentException.
        if (unaryExpression != null && unaryExpression.NodeType == ExpressionType.Convert)
          return GetInstanceMemberCore(unaryExpression.Operand);
      }

      {
        var constantExpression = expression as ConstantExpression;
        if (constantExpression != null && constantExpression.Type.IsEnum)
          return constantExpression.Type.GetField(constantExpression.Value.ToString(), BindingFlags.Static | BindingFlags.Public);
      }

      throw new ArgumentException(string.Format("The expression type {0} you passed in is not supported.", expression.GetType().Name));
    }

    /// <summary>
    /// Returns the member path from the lambda parameter outwards. x =&gt; x.Owner.Address.City
    /// yields Owner, Address, City, and x =&gt; x.Owner.GetName() yields Owner then GetName. As an
    /// iterator, it validates and walks only when enumerated.
    /// </summary>
    [NotNull]
    public static IEnumerable<MemberInfo> GetInstanceMembersChain([NotNull] this Expression expression)
    {
      if (expression == null)
        throw new ArgumentNullException("expression");

      {
        var lambdaExpression = expression as LambdaExpression;
        if (lambdaExpression != null)
        {
          // A lambda contributes only its body; its parameters are not part of the chain.
          foreach (var mi in lambdaExpression.Body.GetInstanceMembersChain())
            yield return mi;
          yield break;
        }
      }

      {
        var memberExpression = expression as MemberExpression;
        if (memberExpression != null)
        {
          // Recursion goes into the receiver unless it is the lambda parameter, so inner members
          // come first and this member is yielded last.
          if (!(memberExpression.Expression is ParameterExpression))
            foreach (var mi in memberExpression.Expression.GetInstanceMembersChain())
              yield return mi;
          yield return memberExpression.Member;
          yield break;
        }
      }

      {
        var methodExpression = expression as MethodCallExpression;
        if (methodExpression != null)
        {
          // Instance calls follow the same rule as member access: the receiver's chain first, then
          // the called method.
          if (!(methodExpression.Object is ParameterExpression))
            foreach (var mi in methodExpression.Object.GetInstanceMembersChain())
              yield return mi;
          yield return methodExpression.Method;
          yield break;
        }
      }

      {
        var unaryExpression = expression as UnaryExpression;
        // Both Convert and TypeAs are unwrapped here, unlike GetInstanceMemberCore. So x =>
        // (x.Value as Foo).Bar still yields Value and then Bar.
        if (unaryExpression != null && (unaryExpression.NodeType == ExpressionType.Convert || unaryExpression.NodeType == ExpressionType.TypeAs))
        {
          foreach (var mi in unaryExpression.Operand.GetInstanceMembersChain())
            yield return mi;
          yield break;
        }
      }

      // Because inner nodes are enumerated first, an unsupported node throws before any member of
      // the chain is yielded.
      throw new ArgumentException(string.Format("The expression type {0} you passed in is not supported.", expression.GetType().Name));
    }

    #endregion
  }
}
