using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Auto
{
    /// <summary>Walks the ordered steps one at a time, one notch per <see cref="Tick"/>. Once the list
    /// is exhausted it reports <see cref="AutoPace.Over"/>. A step logs once, plays once.</summary>
    public sealed class AutoSequence
    {
        /// <summary>How long, in milliseconds, the sequence waits after <see cref="Opened"/> before it starts.</summary>
        public const long SettleMs = 5000;

        private readonly IReadOnlyList<AutoStep> _steps;
        private readonly IAutoExecutor _executor;
        private readonly Action<string> _log;
        private readonly Func<DateTimeOffset> _clock;
        private readonly long _settleMs;
        private long? _openedAt;
        private bool _started;
        private int _index;
        private bool _began;
        private long _beganAt;

        public AutoSequence(IReadOnlyList<AutoStep> steps, IAutoExecutor executor, Action<string> log,
                            Func<DateTimeOffset>? clock = null, long settleMs = SettleMs)
        {
            _steps = steps;
            _executor = executor;
            _log = log;
            // The clock only stamps log lines. All timing uses the nowMs passed to Tick.
            _clock = clock ?? (() => DateTimeOffset.Now);
            _settleMs = settleMs;
        }

        /// <summary>Set once every step has been run.</summary>
        public bool IsOver { get; private set; }

        /// <summary>Starts the settle clock. Only the first call counts.</summary>
        public void Opened(long nowMs)
        {
            if (_openedAt == null)
            {
                _openedAt = nowMs;
            }
        }

        /// <summary>Advances one notch. <see cref="AutoPace.Resting"/> is only ever returned before
        /// <see cref="Opened"/> has been called.</summary>
        public AutoPace Tick(long nowMs)
        {
            if (IsOver)
            {
                return AutoPace.Over;
            }
            if (_openedAt == null)
            {
                return AutoPace.Resting;
            }
            if (!_started)
            {
                // With the default 5000 ms settle and Opened at 1000, every tick before 6000
                // returns Waiting and the tick at 6000 starts.
                if (nowMs - _openedAt.Value < _settleMs)
                {
                    return AutoPace.Waiting; // patience
                }
                // The start tick only logs "start" and returns Busy. The first step is not run
                // until the next tick.
                _started = true;
                Write("start", StepResult.Done);
                return AutoPace.Busy;
            }
            // With an empty step list, the tick after the start tick reports Over.
            if (_index >= _steps.Count)
            {
                IsOver = true;
                return AutoPace.Over;
            }

            var step = _steps[_index];
            StepResult result;
            if (!_began)
            {
                // Start runs once, on the first tick of a step; the ticks after it poll.
                _began = true;
                _beganAt = nowMs;
                // A Wait step never reaches the executor. It stays Pending until its timeout
                // passes.
                result = Guard(() => step.Kind == AutoStepKind.Wait ? StepResult.Pending : _executor.Start(step));
            }
            else
            {
                var elapsed = nowMs - _beganAt;
                // A TimeoutMs of zero or less means no timeout. The timeout is only checked on
                // polling ticks, so a step cannot time out on the tick it starts.
                var timedOut = step.TimeoutMs > 0 && elapsed >= step.TimeoutMs;
                result = Guard(() => step.Kind == AutoStepKind.Wait
                    ? (timedOut ? StepResult.Done : StepResult.Pending)
                    : _executor.Poll(step, elapsed, timedOut));

                if (result.State == StepState.Pending && timedOut)
                {
                    // A TimeoutMs of 2500 gives "timed out after 2.5 s". The invariant culture
                    // keeps the decimal point a dot on every locale.
                    result = StepResult.Failed("timed out after " + (step.TimeoutMs / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s");
                }
            }

            // A wait without a timeout would never finish, so it counts as done at once.
            if (result.State == StepState.Pending && step.Kind == AutoStepKind.Wait && step.TimeoutMs == 0)
            {
                result = StepResult.Done;
            }

            if (result.State == StepState.Pending)
            {
                return AutoPace.Waiting;
            }

            Write(step.Text, result);
            // Any exception from Logged is swallowed and its result dropped, so the sequence still
            // advances.
            Guard(() => { _executor.Logged(step, result); return result; });
            _index++;
            // Clearing _began makes the next tick call Start for the next step instead of Poll.
            _began = false;
            return AutoPace.Busy;
        }

        /// <summary>
        /// A throwing Start or Poll becomes a Failed result, so that step is logged as failed and
        /// the run goes on.
        /// </summary>
        private static StepResult Guard(Func<StepResult> run)
        {
            try
            {
                return run();
            }
            catch (System.Exception e)
            {
                return StepResult.Failed(e.Message);
            }
        }

        private void Write(string step, StepResult result)
        {
            try
            {
                _log(AutoLog.Step(_clock(), step, result));
            }
            catch (Exception)
            {
                // the log never breaks the run
            }
        }
    }

    /// <summary>What a tick of the sequence did.</summary>
    public enum AutoPace { Resting, Waiting, Busy, Over }

    /// <summary>Carries out the steps in the host.</summary>
    public interface IAutoExecutor
    {
        /// <summary>Starts a step; Pending means it goes on and is polled.</summary>
        StepResult Start(AutoStep step);

        /// <summary>Whether a started step is over.</summary>
        StepResult Poll(AutoStep step, long elapsedMs, bool timedOut);

        /// <summary>Told once a step's result is logged.</summary>
        void Logged(AutoStep step, StepResult result);
    }
}
