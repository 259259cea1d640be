/*
 * Converts objects to and from culture-invariant strings. It first tries a XAML ValueSerializer
 * declared on the type through ValueSerializerAttribute, then falls back to the type's
 * TypeDescriptor converter. Both lookups are cached per thread in ThreadStatic dictionaries. An
 * optional logger is wrapped in LoggerTypeDescriptorContext and passed as the conversion context,
 * so serializers and converters can obtain it through GetService or GetSomeLogger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Util;
using System.Windows.Markup;

namespace JetBrains.Reflection
{
    public static class StringConversion
    {
        //---------------------------------------------------
        // Public Methods

        [NotNull]
        public static string ToInvariantString([NotNull] object value, ILogger logger = null)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // Strings are returned unchanged without consulting any serializer or converter.
            var stringValue = value as string;
            if (stringValue != null)
                return stringValue;

            // The context exists only when a logger is supplied; otherwise serializers and
            // converters receive a null context.
            var loggerTypeDescriptorContext = logger == null ? null : new LoggerTypeDescriptorContext(logger);

            var type = value.GetType();

            // try serialize
            {
                // Any exception from the serializer path, including failure to create the
                // serializer, is logged and swallowed, and conversion falls through to the
                // TypeConverter.
                try
                {
                    var valueSerializer = TryGetValueSerializer(type);
                    // A serializer is used only when it reports it can convert this value; a null
                    // string from it becomes "".
                    if (valueSerializer != null && valueSerializer.CanConvertToString(value, loggerTypeDescriptorContext))
                        return valueSerializer.ConvertToString(value, loggerTypeDescriptorContext) ?? "";
                }
                catch (Exception ex)
                {
                    (logger ?? Logger.Interface).LogException(ex, new OuterWorldExorigin());
                }
            }

            // Unlike the serializer path, exceptions from the TypeConverter are not caught and
            // reach the caller.
            var converter = GetTypeConverter(type);
            return converter.ConvertToInvariantString(loggerTypeDescriptorContext, value) ?? "";
        }

        [CanBeNull]
        public static object ParseInvariantString([NotNull] string value, [NotNull] Type type, ILogger logger= null)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            if (type == null)
                throw new ArgumentNullException("type");

            // Strings need no parsing, so the input itself is the result.
            if (type == TypeOf.String)
                return value;

            var loggerTypeDescriptorContext = logger == null ? null : new LoggerTypeDescriptorContext(logger);

            object result = null;
            // isFetched separates "the serializer ran and returned null" from "no serializer was
            // used", so a legitimate null from the serializer is not overwritten by the converter.
            bool isFetched = false;
            {
                try
                {
                    var valueSerializer = TryGetValueSerializer(type);
                    if (valueSerializer != null && valueSerializer.CanConvertFromString(value, loggerTypeDescriptorContext))
                    {
                        result = valueSerializer.ConvertFromString(value, loggerTypeDescriptorContext);
                        isFetched = true;
                    }
                }
                catch (Exception ex)
                {
                    (logger ?? Logger.Interface).LogException(ex, new OuterWorldExorigin());
                }
            }

            if (!isFetched)
            {
                var converter = GetTypeConverter(type);
                result = converter.ConvertFromInvariantString(loggerTypeDescriptorContext, value);
            }

            // A null result for a value type is replaced by type.GetDefaultValue(), so unboxing
            // callers such as the generic overload do not receive null for a struct.
            if (ReferenceEquals(result, null) && type.IsValueType)
                return type.GetDefaultValue();

            return result;
        }

        /// <exception cref="ArgumentNullException"><paramref name="value"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidCastException"><paramref name="value"/> is not literal expression of type <typeparamref name="T"/>. </exception>
        public static T ParseInvariantString<T>([NotNull] string value, ILogger logger = null)
        {
            if (value == null) throw new ArgumentNullException("value");
            // If the parsed object is not a T, the cast throws InvalidCastException; the
            // null-for-value-type case was already turned into a value above.
            return (T) ParseInvariantString(value, typeof (T), logger);
        }

        //---------------------------------------------------
        // Extension Methods

        [NotNull]
        public static ILogger GetSomeLogger([CanBeNull] this ITypeDescriptorContext thіs)
        {
            ILogger result = null;
            if (thіs != null)
                result = thіs.GetService(typeof(ILogger)) as ILogger;
            // The result is never null: with no context, or a context without an ILogger service,
            // it falls back to Logger.Interface.
            result = result ?? Logger.Interface;
            return result;
        }

        //---------------------------------------------------
        // LoggerTypeDescriptorContext

        public class LoggerTypeDescriptorContext : ITypeDescriptorContext, IValueSerializerContext
        {
            public LoggerTypeDescriptorContext([NotNull] ILogger logger)
            {
                // Rejects a null logger so GetService and the Logger property never hand out null.
                if (logger == null)
                    throw new ArgumentNullException("logger");
                myLogger = logger;
            }

            object IServiceProvider.GetService(Type serviceType)
            {
                // The test is IsAssignableFrom, so any service type an ILogger can be assigned to
                // is answered with the logger; for example GetService(typeof(object)) also returns
                // it.
                if (serviceType.IsAssignableFrom(typeof(ILogger)))
                    return Logger;
                return null;
            }

            [NotNull]
            protected ILogger Logger
            {
                get { return myLogger; }
            }

            //---------------------------------------------------
            // ITypeDescriptorContext members

            bool ITypeDescriptorContext.OnComponentChanging()
            {
                // With no component behind the context, changes are always permitted and change
                // notifications do nothing.
                return true;
            }

            void ITypeDescriptorContext.OnComponentChanged()
            {
            }

            /// <summary>
            /// Container, Instance and PropertyDescriptor are all null because the context only
            /// carries a logger, not a component or property.
            /// </summary>
            IContainer ITypeDescriptorContext.Container
            {
                get { return null; }
            }

            object ITypeDescriptorContext.Instance
            {
                get { return null; }
            }

            PropertyDescriptor ITypeDescriptorContext.PropertyDescriptor
            {
                get { return null; }
            }

            /// <summary>
            /// Serializers asking the context for serializers of nested types or properties get
            /// none and must manage without.
            /// </summary>
            ValueSerializer IValueSerializerContext.GetValueSerializerFor(Type type)
            {
                return null;
            }

            ValueSerializer IValueSerializerContext.GetValueSerializerFor(PropertyDescriptor descriptor)
            {
                return null;
            }

            //---------------------------------------------------
            // Data

            [NotNull]
            private readonly ILogger myLogger;
        }

        //---------------------------------------------------
        // Implementation

        [ThreadStatic]
        private static Dictionary<Type, System.ComponentModel.TypeConverter> myMapTypeConverters;

        /// <summary>
        /// Returns the cached converter for the type, creating and caching it on first use in the
        /// current thread.
        /// </summary>
        [NotNull]
        private static System.ComponentModel.TypeConverter GetTypeConverter([NotNull] Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");
            // ThreadStatic fields are initialized only once rather than once per thread, so each
            // thread creates its own dictionary lazily here. That also means the cache needs no
            // locking.
            if (myMapTypeConverters == null)
                myMapTypeConverters = new Dictionary<Type, System.ComponentModel.TypeConverter>();
            System.ComponentModel.TypeConverter result;
            if (!myMapTypeConverters.TryGetValue(type, out result))
            {
                result = TypeDescriptor.GetConverter(type);
                // A null converter is reported as an error and is not cached, so the next call
                // asks TypeDescriptor again.
                if (result == null)
                {
                    var exception = new InvalidOperationException("System.ComponentModel.TypeDescriptor::GetConverter returned NULL.");
                    throw exception;
                }
                myMapTypeConverters[type] = result;
            }
            return result;
        }

        //-----------------------------------------------
        // Value serializers

        [ThreadStatic]
        private static Dictionary<Type, ValueSerializer> myMapValueSerializers;

        [CanBeNull]
        private static ValueSerializer TryGetValueSerializer([NotNull] Type typeValue)
        {
            if (typeValue == null)
                throw new ArgumentNullException("typeValue");

            if (myMapValueSerializers == null)
                myMapValueSerializers = new Dictionary<Type, ValueSerializer>();

            ValueSerializer result;
            // TryGetValue also succeeds for a cached null, so a type without a serializer
            // attribute is inspected only once per thread.
            if (myMapValueSerializers.TryGetValue(typeValue, out result))
                return result;

            // try get serializer
            var attributes = TypeDescriptor.GetAttributes(typeValue);
            // Attributes are read through TypeDescriptor rather than plain reflection.
            var valueSerializerAttrute = attributes[typeof (ValueSerializerAttribute)] as ValueSerializerAttribute;
            if (valueSerializerAttrute != null)
                result = (ValueSerializer) Activator.CreateInstance(valueSerializerAttrute.ValueSerializerType);

            myMapValueSerializers[typeValue] = result; // may be null
            return result; // may be null
        }
    }
}
