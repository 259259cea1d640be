/*
 * Interns icon pack identity strings so that each distinct string maps to one shared instance,
 * created only through Create. With no Equals override, identities compare by reference, which
 * interning makes equivalent to comparing their strings.
 */
namespace JetBrains.UI.Icons.CompiledIcons
{
    using System;
    using System.Collections.Generic;
    using JetBrains.Annotations;
    using JetBrains.Util;
    using JetBrains.Util.Concurrency;

    public class CompiledIconPackIdentity
    {
        public readonly string Value;

        private static readonly Func<string, CompiledIconPackIdentity> myFCreator = (string s) => new CompiledIconPackIdentity(s);

        private CompiledIconPackIdentity([NotNull] string value)
        {
            if (value == null)
                throw new System.ArgumentNullException("value");

            Value = value;
        }

        [NotNull]
        public static CompiledIconPackIdentity Create([NotNull] string value)
        {
            if (value == null)
                throw new System.ArgumentNullException("value");

            // The static spin lock guards the shared Dictionary, which is not thread-safe, during
            // each lookup or insertion.
            myLock.Enter();
            try
            {
                return myMapInterner.GetOrCreateValue(value, myFCreator);
            }
            finally
            {
                myLock.Exit();
            }
        }

        private static SpinWaitLock myLock;

        private static readonly Dictionary<string, CompiledIconPackIdentity> myMapInterner = new Dictionary<string, CompiledIconPackIdentity>();

        public override string ToString()
        {
            return this.Value;
        }
    }
}
