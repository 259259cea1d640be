/*
 * Static methods that ignore any argument and return a constant boolean, so they fit wherever a
 * matching delegate is expected.
 */
using System;

namespace JetBrains.Util
{
    public static class Predicate
    {
        /// <summary>
        /// Fixed results, usable as method-group predicates.
        /// </summary>
        public static bool True()
        {
            return true;
        }

        /// <summary>
        /// This generic overload fits one-argument predicates over any type, discarding the value.
        /// </summary>
        public static bool True<T>(T value)
        {
            return true;
        }

        public static bool False()
        {
            return false;
        }
    }
}
