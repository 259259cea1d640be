/*
 * Reads values out of an IDataContext by casting it to the concrete DataContext and calling its
 * DoGetData, and converts data constants into property ids. The null checks, the raw read and the
 * PropertyBag export all go through DoGetData. ToPropertyId uses reflection to wrap an untyped
 * constant in a DataConstantPropertyId of its value type.
 */
namespace JetBrains.Application.DataContext
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using JetBrains.Annotations;
  using JetBrains.DataFlow;
  using JetBrains.Util;

  public static class IDataContextEx
    {
        /// <summary>
        /// True only if every constant yields non-null, and an empty array returns true. It stops
        /// at the first null, so later constants are not evaluated. A context that is not a
        /// DataContext fails the cast with InvalidCastException.
        /// </summary>
        public static bool CheckAllNotNull([NotNull] this IDataContext thіs, params IDataConstant[] dataConstants)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (dataConstants == null)
                throw new ArgumentNullException("dataConstants");

            var impl = (DataContext) thіs;
            foreach (var dataConstant in dataConstants)
                if (impl.DoGetData(dataConstant) == null)
                    return false;
            return true;
        }

        /// <summary>
        /// Single-constant form of the check above, with the same cast requirement.
        /// </summary>
        public static bool CheckAllNotNull([NotNull] this IDataContext thіs, IDataConstant dataConstant)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            var impl = (DataContext) thіs;
            return impl.DoGetData(dataConstant) != null;
        }

        /// <summary>
        /// True as soon as one constant yields non-null, so later ones are not evaluated. An empty
        /// array returns false.
        /// </summary>
        public static bool CheckAnyNotNull([NotNull] this IDataContext thіs, params IDataConstant[] dataConstants)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (dataConstants == null)
                throw new ArgumentNullException("dataConstants");

            var impl = (DataContext) thіs;
            foreach (var dataConstant in dataConstants)
                if (impl.DoGetData(dataConstant) != null)
                    return true;
            return false;
        }

        /// <summary>
        /// Copies the current values, nulls included, into a new PropertyBag under EternalLifetime.
        /// Unlike the checks above, a context of another type gives an InvalidOperationException
        /// instead of a cast failure.
        /// </summary>
        [NotNull]
        public static PropertyBag ToPropertyBag([NotNull] this IDataContext context, [NotNull] params IDataConstant[] constants)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (constants == null)
                throw new ArgumentNullException("constants");

            var impl = context as DataContext;
            if (impl == null)
                throw new InvalidOperationException(string.Format("This method only supports the “{0}” implementations of data contexts.", typeof (DataContext).AssemblyQualifiedName));

            var result = new PropertyBag(EternalLifetime.Instance, null);
            IUntypedPropertyBag untypedBag = result;
            // The constants are untyped, so values are set through IUntypedPropertyBag, using ids
            // built by the reflective ToPropertyId.
            foreach (var constant in constants)
                untypedBag.Set(constant.ToPropertyId(), impl.DoGetData(constant));
            return result;
        }

        [CanBeNull]
        public static object GetRawData([NotNull] this IDataContext context, [NotNull] IDataConstant constant)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (constant == null)
                throw new ArgumentNullException("constant");

            var impl = context as DataContext;
            if (impl == null)
                throw new InvalidOperationException(string.Format("This method only supports the “{0}” implementations of data contexts.", typeof (DataContext).AssemblyQualifiedName));

            return impl.DoGetData(constant);
        }

        /// <summary>
        /// Accepts only a constant whose runtime type is DataConstant&lt;T&gt; itself. A
        /// non-generic type, or a generic type with another definition, throws
        /// InvalidOperationException.
        /// </summary>
        [NotNull]
        public static PropertyId ToPropertyId([NotNull] this IDataConstant constant)
        {
            if (constant == null)
                throw new ArgumentNullException("constant");

            PropertyId result;
            // An entry already in myCache is returned without any reflection.
            if (myCache.TryGetValue(constant, out result))
                return result;

            var constantType = constant.GetType();

            if (!constantType.IsGenericType)
                throw new InvalidOperationException(string.Format("The constant must be generic."));

            if (constantType.GetGenericTypeDefinition() != typeof (DataConstant<>))
                throw new InvalidOperationException(string.Format("The constant must be a DataConstant."));

            var args = constantType.GetGenericArguments();

            if (args == null || args.Length != 1)
                throw new InvalidOperationException(string.Format("Unexpected number of type arguments."));

            // For a DataConstant<string>, valueType is string and the wrapper is
            // DataConstantPropertyId<string>. The constructor sought takes a DataConstant<string>,
            // and the constant is passed into it.
            var valueType = args[0];
            var wrapper = typeof (DataConstantPropertyId<>).MakeGenericType(valueType);
            var ctor = wrapper.GetConstructor(new[] {typeof (DataConstant<>).MakeGenericType(valueType)});

            if (ctor == null)
                throw new InvalidOperationException(string.Format("Cannot get the ctor."));

            var untyped = ctor.Invoke(new IDataConstant[] {constant});
            if (untyped == null)
                throw new InvalidOperationException(string.Format("Could not create the wrapper instance."));

            return (PropertyId) untyped;
        }

        /// <summary>
        /// Typed overload that needs no reflection. It creates a new wrapper on every call without
        /// consulting myCache.
        /// </summary>
        [NotNull]
        public static PropertyId<T> ToPropertyId<T>([NotNull] this DataConstant<T> constant) where T : class
        {
            if (constant == null)
                throw new ArgumentNullException("constant");

            return new DataConstantPropertyId<T>(constant);
        }


        /// <summary>
        /// Static, so it is shared by every caller of the untyped ToPropertyId, and it is looked up
        /// by the constant.
        /// </summary>
        static readonly IDictionary<IDataConstant, PropertyId> myCache = new Dictionary<IDataConstant, PropertyId>();
    }
}
