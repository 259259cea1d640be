/*
 * Keeps a per-thread stack of interrupt checks. Each cookie pushes its check when it is created
 * and pops one when disposed, so cookies must be disposed in reverse order on the thread that made
 * them. CheckAndThrow polls the whole stack and throws ProcessCancelledException when any check
 * returns true; GetCheck folds a snapshot of the stack into one delegate, and Suspend turns both
 * off while its handle is alive.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Application
{
    public class InterruptableActivityCookie : IDisposable
    {
        /// <summary>
        /// A ThreadStatic field starts as null on every thread, so the stack is created on the
        /// first push.
        /// </summary>
        [ThreadStatic] private static Stack<CheckForInterrupt> ourInterrupts;

        [ThreadStatic] private static int ourInterruptSuspend;

        private readonly CheckForInterrupt myInterrupt;

        public InterruptableActivityCookie([CanBeNull] CheckForInterrupt interrupt)
        {
            myInterrupt = interrupt;
            // A null check pushes nothing, and Dispose then pops nothing, which keeps the stack
            // balanced.
            if (interrupt == null)
                return;

            if (ourInterrupts == null)
                ourInterrupts = new Stack<CheckForInterrupt>();
            ourInterrupts.Push(interrupt);
        }

        public static void CheckAndThrow([CanBeNull] IProgressIndicator progress = null)
        {
            if (ourInterruptSuspend > 0)
                return;

            progress.CheckForInterrupt();

            if (ourInterrupts != null)
            {
                foreach (var interrupt in ourInterrupts)
                    if (interrupt())
                        throw new ProcessCancelledException();
            }
        }

        [CanBeNull]
        public static CheckForInterrupt GetCheck()
        {
            if (ourInterrupts == null || ourInterrupts.IsEmpty())
                return null;

            // The snapshot keeps the delegate valid after cookies are popped; the suspend counter
            // it reads belongs to whichever thread calls it.
            CheckForInterrupt[] interrupts = ourInterrupts.ToArray();

            return delegate
                       {
                           if (ourInterruptSuspend > 0)
                               return false;

                           foreach (var interrupt in interrupts)
                               if (interrupt())
                                   return true;

                           return false;
                       };
        }

        public static IDisposable Suspend()
        {
            // A counter, not a flag, so nested Suspend calls only re-enable checks once every
            // handle is disposed.
            ourInterruptSuspend++;
            return Disposable.CreateAction(() => ourInterruptSuspend--);
        }

        public void Dispose()
        {
            if (myInterrupt == null)
                return;

            if (ourInterrupts == null || ourInterrupts.IsEmpty())
                Assertion.Fail("Unexpected state of interruptable activities stack.");

            ourInterrupts.Pop();
        }
    }
}
