using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
    /// <summary>
    /// Strategy describing the behaviour when error handling is required. Gives ability to configure "throw on root cause exception"
    /// behaviour, for example.
    /// </summary>
    public class OnError
    {
        [NotNull]
        private readonly string myName;

        [NotNull]
        private readonly Action<Exception> myHandler;

        /// <summary>
        /// Predefined strategies are singletons; the factory methods below create a new instance on
        /// each call.
        /// </summary>
        public static readonly OnError Ignore = new OnError("Ignore", EmptyAction<Exception>.Instance);

        public static readonly OnError LogException =
            new OnError("LogException", ex => Logger.LogException(ex));

        public static readonly OnError LogExceptionSilently =
            new OnError("LogExceptionSilently", ex => Logger.LogExceptionSilently(ex));

        /// <summary>
        /// Throws provided exception
        /// </summary>
        [NotNull]
        public static readonly OnError Throw = new OnError("Throw", (ex => { throw ex; }));

        [NotNull]
        public static OnError ThrowMessage(string message)
        {
            // The name "Throw" is reused, so ToString does not tell this apart from Throw.
            return new OnError("Throw",
                               delegate(Exception ex)
                                   {
                                       // The original exception is kept as the inner exception
                                       // under the given message.
                                       throw new InvalidOperationException(message, ex);
                                   });
        }


        /// <summary>
        /// Returns instance, which logs exceptions as assertions to provided <see cref="ILogger"/> instance.
        /// </summary>
        [NotNull]
        public static OnError LogAssertion(ILogger logger)
        {
            return new OnError("LogAssertion", ex => ILoggerEx.LogAssertion(logger, ex));
        }

        /// <summary>
        /// Returns instance, which logs exceptions as algorithm errors to provided <see cref="ILogger"/> instance.
        /// </summary>
        [NotNull]
        public static OnError LogAlgorithmError(ILogger logger)
        {
            return new OnError("LogAlgorithmError", ex => ILoggerEx.LogAlgorithmError(logger, ex));
        }

        /// <summary>
        /// Constructs new instance using given callback to handle errors.
        /// </summary>
        public OnError([NotNull] string name, [NotNull] Action<Exception> handler)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }
            myName = name;
            myHandler = handler;
        }

        /// <summary>
        /// Performs error processing in observance with <see cref="OnError"/> semantics
        /// </summary>
        public void Handle([NotNull] Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }
            myHandler(ex);
        }

        /// <summary>
        /// Returns string, which describes current instance
        /// </summary>
        public override string ToString()
        {
            return "OnError:" + myName;
        }

        /// <summary>
        /// Constructs another <see cref="OnError"/> instance with additional message.
        /// </summary>
        [NotNull]
        public OnError WithMessage([NotNull] string message)
        {
            // A null or empty message is rejected, reported as ArgumentNullException in both
            // cases.
            if (StringUtil.IsEmpty(message))
            {
                throw new ArgumentNullException("message");
            }
            // Wraps the exception and delegates to this strategy, so chained calls nest messages
            // with the outermost one last applied.
            return new OnError(myName + ".WithMessage", ex => this.Handle(new InvalidOperationException(message, ex)));
        }
    }
}
