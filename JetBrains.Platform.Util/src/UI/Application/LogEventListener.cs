/*
 * Turns ILogEventListener callbacks into three .NET events, for error text, exceptions and
 * messages with a logging level, each raised through TryExecute on one LocalReentrancyGuard shared
 * by all three. Listeners compare equal by their identity string only when it is non-empty; a
 * listener with an empty identity equals only itself, and hashing rests on that identity too.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Application
{
    public class LogEventListener : ILogEventListener, IEquatable<LogEventListener>
    {
        [CanBeNull]
        private EventHandler<EventArgs<JetTuple<string, LoggingLevel>>> myOnMessage;
        [CanBeNull]
        private EventHandler<EventArgs<string>> myOnError;
        [CanBeNull]
        private EventHandler<EventArgs<Exception>> myOnException;

        [NotNull]
        private readonly string myIdentity;

        /// <summary>
        /// The empty identity makes this instance equal only to itself.
        /// </summary>
        public LogEventListener() : this(String.Empty) {}

        public LogEventListener([NotNull] string identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            myIdentity = identity;
        }

        [NotNull]
        public string Identity
        {
            get { return myIdentity; }
        }

        /// <summary>
        /// object.Equals returns true for two nulls, false for one null, and otherwise calls the
        /// Equals override below.
        /// </summary>
        public static bool operator ==([CanBeNull] LogEventListener left, [CanBeNull] LogEventListener right)
        {
            return Equals(left, right);
        }

        public static bool operator !=([CanBeNull] LogEventListener left, [CanBeNull] LogEventListener right)
        {
            return !Equals(left, right);
        }

        public event EventHandler<EventArgs<string>> OnError
        {
            add { myOnError += value; }
            remove { myOnError -= value; }
        }

        public event EventHandler<EventArgs<Exception>> OnException
        {
            add { myOnException += value; }
            remove { myOnException -= value; }
        }

        public event EventHandler<EventArgs<JetTuple<string, LoggingLevel>>> OnMessage
        {
            add { myOnMessage += value; }
            remove { myOnMessage -= value; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type match: an instance of a subclass passed in here never equals this
            // listener.
            if (obj.GetType() != typeof (LogEventListener)) return false;
            return Equals((LogEventListener) obj);
        }

        public override int GetHashCode()
        {
            // Consistent with Equals: listeners that compare equal either share the identity or
            // are the same instance.
            return myIdentity.GetHashCode();
        }

        public bool Equals(LogEventListener other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Example: two listeners with identity "A" are equal; two separate listeners built
            // with the default constructor are not.
            return Equals(other.myIdentity, myIdentity) && !StringUtil.IsEmpty(myIdentity);
        }

        /// <summary>
        /// One guard instance serves all three callbacks below.
        /// </summary>
        private readonly LocalReentrancyGuard myNoReentrancy = new LocalReentrancyGuard();

        void ILogEventListener.OnError(string error)
        {
            // The delegate is copied to a local first, so an unsubscribe between the null check
            // and the call cannot leave it null.
            var onError = myOnError;
            if (onError == null) return;
            myNoReentrancy.TryExecute(() =>
                                          {
                                              onError(this, new EventArgs<string>(error));
                                          });
        }

        void ILogEventListener.OnException(Exception ex)
        {
            // Same local copy and shared guard as OnError.
            var onException = myOnException;
            if (onException == null) return;
            myNoReentrancy.TryExecute(() =>
                                          {
                                              onException(this, new EventArgs<Exception>(ex));
                                          });
        }

        void ILogEventListener.OnMessage(string message, LoggingLevel level)
        {
            // Message and level are packed into one JetTuple for the event argument.
            var onMessage = myOnMessage;
            if (onMessage == null) return;
            myNoReentrancy.TryExecute(() =>
                                          {
                                              onMessage(this, new EventArgs<JetTuple<string, LoggingLevel>>(JetTuple.Of(message, level)));
                                          });
        }
    }
}
