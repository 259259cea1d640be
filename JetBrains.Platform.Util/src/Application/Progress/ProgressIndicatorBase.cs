using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Progress
{
    /// <summary>
    /// Base implementation of <see cref="IProgressIndicator"/>. Provides generic progress control facilities.
    /// </summary>
    public abstract class ProgressIndicatorBase : IProgressIndicator
    {
        /// <summary>
        /// Default epsilon intended for detecting fractional progress completion.
        /// </summary>
        public static readonly double DefaultEpsilon = 0.000001;

        /// <summary>
        /// Minimum allowed TotalWorkUnits. Zero is acceptable for cases when the progress is not known in advance. 
        /// </summary>
        private const int MinAllowedTotalWorkUnits = 0;

        private bool myCanceled;

        private bool myIsStartInvoked;

        private int myTotalWorkUnits;

        private double myUnits;

        protected ProgressIndicatorBase()
        {
        }

        protected ProgressIndicatorBase([NotNull] string taskName)
        {
            TaskName = taskName;
        }

        /// <summary>
        /// Returns the number of completed work units up to the current moment.
        /// </summary>
        public double Units
        {
            get { return myUnits; }
        }

        /// <summary>
        /// Attempts to cancel processing.
        /// </summary>
        public virtual void Cancel()
        {
            myCanceled = true;
        }

        /// <summary>
        /// Returns the progress fraction within interval [0.0, 1.0] completed up to the current moment.
        /// </summary>
        protected double Fraction
        {
            get
            {
                // With zero total work the division yields NaN or infinity, which is reported as
                // 0.0; the result is then clamped to [0, 1].
                var fraction = myUnits/myTotalWorkUnits;
                fraction = double.IsNaN(fraction) || double.IsInfinity(fraction) ? 0.0 : fraction;
                fraction = fraction >= 0.0 ? fraction <= 1.0 ? fraction : 1.0 : 0.0;
                return fraction;
            }
        }

        /// <summary>
        /// Total number of work units to perform. Cannot be negative. 
        /// </summary>
        protected int TotalWorkUnits
        {
            get { return myTotalWorkUnits; }
        }

        /// <summary>
        /// Advances the progress by the specified amount of units.
        /// </summary>
        /// <param name="units">Work units count to advance. Cannot be negative.</param>
        public virtual void Advance(double units)
        {
            // Misuse is logged and ignored rather than thrown, so a faulty caller never aborts the
            // work being tracked.
            if (!myIsStartInvoked)
            {
                var invalidOperationException = new InvalidOperationException("Start must be invoked first.");
                Logger.LogException(WithUnitsData(invalidOperationException, units));
                return;
            }

            if (myTotalWorkUnits < 0)
            {
                var invalidOperationException = new InvalidOperationException("TotalWorkUnits must be specified.");
                Logger.LogException(WithUnitsData(invalidOperationException, units));
                return;
            }

            // The cast truncates the sum, so overshoot below one whole unit is tolerated: with a
            // total of 10, reaching 10.9 passes and 11.0 is refused.
            if ((int) (myUnits + units) > myTotalWorkUnits)
            {
                var invalidOperationException = new InvalidOperationException("Cannot Advance beyond TotalWorkUnits.");
                Logger.LogException(WithUnitsData(invalidOperationException, units));
                return;
            }

            myUnits += units;
        }

        /// <summary>
        /// Returns the same exception unchanged; the units value is not attached.
        /// </summary>
        private static InvalidOperationException WithUnitsData(InvalidOperationException exception, double units)
        {
            return exception;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Initializes the new progress of the specified totalWorkUnits.
        /// </summary>
        /// <param name="totalWorkUnits">Total number of work units to process. Cannot be negative.</param>
        public virtual void Start(int totalWorkUnits)
        {
            if (totalWorkUnits < MinAllowedTotalWorkUnits)
            {
                var exception = new ArgumentOutOfRangeException("totalWorkUnits", totalWorkUnits,
                                                                "Must be a non-negative number.");
                Logger.LogException(exception);
                return;
            }

            // A second Start is refused so the counters of a running progress are not reset.
            if (myIsStartInvoked)
            {
                var invalidOperationException = new InvalidOperationException("Start() must not be invoked twice.");
                Logger.LogException(invalidOperationException);
                return;
            }

            myIsStartInvoked = true;
            myTotalWorkUnits = totalWorkUnits;
            myUnits = 0;
        }

        public virtual void Stop()
        {
            // Stop tops up any remainder so the progress ends complete; the epsilon keeps a
            // floating-point residue from causing a tiny extra Advance.
            if (myIsStartInvoked && TotalWorkUnits > 0 && Units < TotalWorkUnits - DefaultEpsilon)
                Advance(TotalWorkUnits - Units);
        }

        /// <summary>
        /// See IProgressIndicator.CurrentItemText for details.
        /// </summary>
        public virtual string CurrentItemText { get; set; }

        /// <summary>
        /// Can be overridden by inheritors to check for task's cancellation.
        /// </summary>
        public virtual bool IsCanceled
        {
            get { return myCanceled; }
        }

        /// <summary>
        /// Can be overridden by inheritors to define the name of the task being executed.
        /// </summary>
        public virtual string TaskName { get; set; }
    }
}
