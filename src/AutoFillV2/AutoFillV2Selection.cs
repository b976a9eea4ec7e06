/*
 * Scores how far an actual value misses a target, and controls cancelling and stopping a
 * long-running run. PercentagePenalty is a pure function of its inputs. AutoFillV2Execution holds
 * a cancellation source and a stop flag. The run polls both through Checkpoint, which throws
 * OperationCanceledException on cancel and AutoFillV2StopRequestedException on stop. A stop is
 * accepted only after ten seconds have elapsed.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CampaignEditor.AutoFillV2
{
    internal static class AutoFillV2SelectionPolicy
    {
        internal static decimal PercentagePenalty(decimal actual, decimal target, AutoFillV2ConstraintDirection direction, int strictness)
        {
            // Tolerance falls from 5.7 at strictness 0 to 2.2 at 5, then drops to 1.45 at 6 and
            // reaches 0.45 at 10.
            strictness = Math.Clamp(strictness, 0, 10);
            var adjustedTolerance = strictness <= 5
                ? 5.7m - (strictness * 0.7m)
                : 1.7m - ((strictness - 5) * 0.25m);
            var delta = direction switch
            {
                AutoFillV2ConstraintDirection.Minimum => Math.Max(decimal.Zero, target - actual),
                AutoFillV2ConstraintDirection.Maximum => Math.Max(decimal.Zero, actual - target),
                _ => Math.Abs(actual - target)
            };
            var excess = Math.Max(decimal.Zero, delta - adjustedTolerance);
            var excessSquared = excess * excess;
            var strictnessMultiplier = decimal.One + (strictness * strictness * 0.45m);
            // Example: target 100, actual 96, Minimum, strictness 5 gives delta 4, excess 1.8 and
            // multiplier 12.25, so the penalty is 12.25 × (1.6 + 3.24) = 59.29.
            return strictnessMultiplier * ((0.1m * delta * delta) + excessSquared);
        }
    }

    internal sealed class AutoFillV2Execution : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new();
        private readonly Func<TimeSpan> _elapsed;
        /// <summary>
        /// The stop flag is an int holding 0 or 1 so it can be used with Volatile and Interlocked.
        /// </summary>
        private int _stopRequested;

        internal AutoFillV2Execution(Func<TimeSpan>? elapsed = null)
        {
            var timer = Stopwatch.StartNew();
            _elapsed = elapsed ?? (() => timer.Elapsed);
        }

        internal bool IsCancellationRequested => _cancellation.IsCancellationRequested;

        internal bool StopRequested => Volatile.Read(ref _stopRequested) != 0;

        internal bool CanStop => _elapsed() >= TimeSpan.FromSeconds(10) && !StopRequested && !IsCancellationRequested;

        internal void Cancel()
        {
            _cancellation.Cancel();
        }

        internal void RequestStop()
        {
            // Requests made too early, made twice or made after cancellation are ignored without
            // any error.
            if (!CanStop)
            {
                return;
            }

            Interlocked.Exchange(ref _stopRequested, 1);
        }

        internal void ThrowIfCancelled()
        {
            _cancellation.Token.ThrowIfCancellationRequested();
        }

        internal void Checkpoint()
        {
            ThrowIfCancelled();
            if (StopRequested)
            {
                throw new AutoFillV2StopRequestedException();
            }
        }

        public void Dispose()
        {
            _cancellation.Dispose();
        }
    }

    internal sealed class AutoFillV2StopRequestedException : Exception
    {
    }
}
