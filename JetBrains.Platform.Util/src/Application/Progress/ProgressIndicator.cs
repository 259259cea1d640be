/*
 * Holds progress as lifetime-bound observable properties for the task name, step text, running
 * state, cancellation and a completion fraction, and drives them through the explicit
 * IProgressIndicator members. Start(range) stores 1/range as the fraction gained per unit and
 * resets the fraction to 0; Advance adds units times that factor; Stop, also reached through
 * Dispose, sets the fraction to 1 and clears running. Misuse such as null text, a negative range
 * or advancing while stopped is logged through Logger.LogException, and the call returns without
 * changing state. Every write passes ReadonlyToken to the property.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Progress
{
    /// <summary>
    /// Default implementation of the <see cref="IProgressIndicator"/> contract.
    /// 
    /// Supports a data model behind.
    /// </summary>
    public class ProgressIndicator : IProgressIndicator, IProgressIndicatorModel
    {
        private readonly IProperty<double> myFraction;
        private readonly IProperty<bool> myIsCanceled;
        private readonly IProperty<bool> myIsRunning;
        private readonly IProperty<string> myName;
        private readonly IProperty<string> myStepName;

        /// <summary>
        /// Fraction gained per unit; NaN until the first Start, which Advance logs as an error, and
        /// positive infinity after Start(0).
        /// </summary>
        private double myAdvanceFactor = double.NaN;
        /// <summary>
        /// Snapping tolerance; it only ever shrinks, to a tenth of the smallest step Advance gets
        /// past the 1E-7 check, and Start does not reset it.
        /// </summary>
        private double myEpsilon = ProgressIndicatorBase.DefaultEpsilon;

        public ProgressIndicator(Lifetime lifetime)
        {
            myStepName = new Property<string>(lifetime, "ProgressIndicator::StepName", "");
            myName = new Property<string>(lifetime, "ProgressIndicator::Name", "");
            myIsRunning = new Property<bool>(lifetime, "ProgressIndicator::IsRunning");
            myIsCanceled = new Property<bool>(lifetime, "ProgressIndicator::IsCanceled");
            myFraction = new Property<double>(lifetime, "ProgressIndicator::Fraction").
                EnsureNotOutside(0.0, 1.0);

            // Vetoes step-name changes while the task name is empty, so CurrentItemText set before
            // TaskName leaves the step name unchanged.
            myStepName.BeforeChange.Advise_NoAcknowledgement(lifetime,
                                                             args =>
                                                                 {
                                                                     if (StringUtil.IsEmpty(myName.Value))
                                                                     {
                                                                         args.Cancel = true;
                                                                     }
                                                                 });
        }

        /// <summary>
        /// Passed as the second argument of every SetValue call this class makes.
        /// </summary>
        public object ReadonlyToken { get; set; }

        void IProgressIndicator.Advance(double units)
        {
            if (double.IsNaN(units) || double.IsInfinity(units))
            {
                Logger.LogException(
                    new ArgumentOutOfRangeException("units", units, "The units must be a finite number."));
                return;
            }

            if (!myIsRunning.Value)
            {
                var invalidOperationException =
                    new InvalidOperationException("Cannot advance the progress because it's not running.");
                Logger.LogException(invalidOperationException);
                return;
            }

            if (double.IsNaN(myAdvanceFactor))
            {
                var invalidOperationException =
                    new InvalidOperationException("Cannot advance because the advance factor is not available.");
                Logger.LogException(invalidOperationException);
                return;
            }

            // After Start(0) the factor is infinite, so advancing is silently ignored rather than
            // logged.
            if (double.IsInfinity(myAdvanceFactor))
            {
                return;
            }

            var absUnits = Math.Abs(units);
            // Steps under 1E-7 in magnitude are logged as a diagnostic and dropped.
            if (absUnits < 0.0000001)
            {
                var diagnosticException =
                    new ProgressDiagnosticException(String.Format(
                                                        "The step units, {0}, is below the reasonable 1E-7 value.",
                                                        units));
                Logger.LogException(diagnosticException);
                return;
            }

            // Example: Advance(2E-6) lowers the default 1E-6 epsilon to 2E-7; steps of 1E-5 or
            // more leave it unchanged.
            if (myEpsilon > absUnits/10.0)
            {
                myEpsilon = absUnits/10.0;
            }

            // Example: after Start(4) the factor is 0.25; from 0.75, Advance(1) gives 1.0, but
            // Advance(2) gives 1.25, which is past 1 + epsilon and is logged and rejected.
            var newFraction = myFraction.Value + units*myAdvanceFactor;
            if (newFraction < -myEpsilon)
            {
                var ex = new ArgumentOutOfRangeException("units", units, "Cannot advance beyond the beginning of the range.");
                Logger.LogException(ex);
                return;
            }
            else if (newFraction > 1 + myEpsilon)
            {
                var argumentOutOfRangeException =
                    new ArgumentOutOfRangeException("units", units, "Cannot advance beyond the end of the range.");
                Logger.LogException(argumentOutOfRangeException);
                return;
            }

            // Results within epsilon of either end are snapped to exactly 0 or 1, so drift such as
            // 0.9999999 still reads as complete.
            if (newFraction <= 0 + myEpsilon)
            {
                newFraction = 0;
            }
            else if (newFraction >= 1.0 - myEpsilon)
            {
                newFraction = 1.0;
            }

            myFraction.SetValue(newFraction, ReadonlyToken);
        }

        void IProgressIndicator.Start(int range)
        {
            if (range < 0)
            {
                Logger.LogException(
                    new ArgumentOutOfRangeException("range", range, "Must be nonnegative."));
                return;
            }

            // In double arithmetic Start(0) yields positive infinity here rather than throwing. A
            // second Start simply restarts the fraction at 0.
            myAdvanceFactor = 1.0/range;
            myIsRunning.SetValue(true, ReadonlyToken);
            myFraction.SetValue(0, ReadonlyToken);
        }

        void IProgressIndicator.Stop()
        {
            // Stopping twice, or disposing after Stop, changes nothing.
            if (!myIsRunning.Value)
            {
                return;
            }

            myFraction.SetValue(1.0, ReadonlyToken);
            myIsRunning.SetValue(false, ReadonlyToken);
        }

        string IProgressIndicator.CurrentItemText
        {
            set
            {
                // Null text is logged and ignored; an empty string is accepted.
                if (value == null)
                {
                    Logger.LogException(new ArgumentNullException("value"));
                    return;
                }

                myStepName.SetValue(value, ReadonlyToken);
            }
        }

        bool IProgressIndicator.IsCanceled
        {
            get { return myIsCanceled.Value; }
        }

        string IProgressIndicator.TaskName
        {
            get { return myName.Value; }
            set
            {
                if (value == null)
                {
                    Logger.LogException(new ArgumentNullException("value"));
                    return;
                }
                myName.SetValue(value, ReadonlyToken);
            }
        }

        /// <summary>
        /// These accessors return the same property objects the IProgressIndicator members update,
        /// for observers of the model.
        /// </summary>
        public IProperty<double> Fraction
        {
            get { return myFraction; }
        }

        public IProperty<bool> IsCanceled
        {
            get { return myIsCanceled; }
        }

        public IProperty<bool> IsRunning
        {
            get { return myIsRunning; }
        }

        public IProperty<string> Name
        {
            get { return myName; }
        }

        public IProperty<string> StepName
        {
            get { return myStepName; }
        }

        #region IDisposable Members

        /// <summary>
        /// Stop is implemented explicitly, so it is reached through a cast to the interface.
        /// </summary>
        void IDisposable.Dispose()
        {
            ((IProgressIndicator) this).Stop();
        }

        #endregion
    }
}
