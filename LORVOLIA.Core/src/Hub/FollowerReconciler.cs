using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub
{
    /// <summary>
    /// Performs the actual reconcile for one follower inside a <see cref="FollowGroup"/>,
    /// independent of distribution wiring.
    ///
    /// Frequency precedes mode; both are applied sequentially and awaited, never in
    /// parallel. Incoming states are debounced and coalesced: the latest state wins.
    /// </summary>
    internal sealed class FollowerReconciler : IAsyncDisposable
    {
        /// <summary>Mode skip reason: no candidate mode (including proxies) is supported by the receiver.</summary>
        internal const string SkipModeNotSupported = "MODE_NOT_SUPPORTED";

        /// <summary>
        /// Frequency skip reason: the mapped frequency is not positive, or it could not
        /// be offset-adjusted without overflowing.
        /// </summary>
        internal const string SkipFrequencyOutOfRange = "FREQUENCY_OUT_OF_RANGE";

        /// <summary>Frequency skip reason: the radio reported a transmission in progress, so the apply was skipped.</summary>
        internal const string SkipTxInProgress = "TX_IN_PROGRESS";

        private readonly string followerId;
        private readonly string leadingId;
        private readonly FollowLink link;
        private readonly Func<IRadioHandler?> resolveFollower;
        private readonly Func<IRadioHandler?> resolveLeading;
        private readonly Func<long, string, CancellationToken, Task<ResponseMessage>> reverseApply;
        private readonly Func<string, string, VfoFrequencyOffsetConfiguration> offsetLookup;
        private readonly ILogger logger;
        private readonly TimeSpan debounce;
        private readonly TimeSpan applyTimeout;

        private readonly object gate = new();
        private readonly CancellationTokenSource cts = new();

        // Forward (leading → follower) coalescing state — all guarded by `gate`.
        private RadioState? pendingForward;
        private Task? forwardWorker;

        // Reverse (follower → leading) coalescing state — all guarded by `reverseGate`,
        // mirroring the forward worker exactly.
        private readonly object reverseGate = new();
        private RadioState? pendingReverse;
        private Task? reverseWorker;
        private long? lastReverseForwardedFrequencyLocked;

        private volatile bool disposed;

        // Status reported through PopulateStatus — all guarded by `statusGate`.
        private readonly object statusGate = new();
        private long forwardErrorCount;
        private string? lastForwardAction;
        private bool? lastForwardSuccess;
        private DateTime? lastForwardSuccessAt;
        private string? lastSkipReason;
        private long reverseErrorCount;
        private string? lastReverseAction;
        private bool? lastReverseSuccess;
        private DateTime? lastReverseSuccessAt;
        private string? lastReverseSkipReason;

        public FollowerReconciler(
            string followerId,
            FollowLink link,
            Func<IRadioHandler?> resolveFollower,
            Func<string, string, VfoFrequencyOffsetConfiguration> offsetLookup,
            ILogger logger,
            Func<IRadioHandler?>? resolveLeading = null,
            Func<long, string, CancellationToken, Task<ResponseMessage>>? reverseApply = null,
            TimeSpan? debounce = null,
            TimeSpan? applyTimeout = null)
        {
            this.followerId = followerId;
            this.leadingId = link.LeadingId;
            this.link = link;
            this.resolveFollower = resolveFollower;
            this.resolveLeading = resolveLeading ?? (() => null);
            this.reverseApply = reverseApply ?? ((_, _, _) => Task.FromResult<ResponseMessage>(null!));
            this.offsetLookup = offsetLookup;
            this.logger = logger;
            this.debounce = debounce ?? TimeSpan.FromMilliseconds(150);
            this.applyTimeout = applyTimeout ?? TimeSpan.FromSeconds(5);
        }

        public string FollowerId => followerId;

        public string LeadingId => leadingId;

        public bool IsBidirectional => link.Bidirectional;

        /// <summary>
        /// Forward hop entry point: leader "now" is <paramref name="leadingState"/>.
        /// Store it as the pending latest and make sure the debounced worker runs.
        /// </summary>
        public void Notify(RadioState leadingState)
        {
            // The disposed check runs outside the lock, so a Notify that races with DisposeAsync
            // may still store a state. The worker then sees the cancelled token and exits without
            // applying it.
            if (disposed || leadingState == null)
            {
                return;
            }

            lock (gate)
            {
                // Only one pending state is kept. A burst of leader updates collapses into the
                // newest one, and earlier ones are dropped rather than queued.
                pendingForward = leadingState; // latest wins
                // A worker that has finished or faulted counts as absent, so a new one starts. At
                // most one forward worker runs at a time, because this check and the worker's own
                // exit both happen under `gate`.
                if (forwardWorker == null || forwardWorker.IsCompleted)
                {
                    forwardWorker = Task.Run(() => RunForwardWorkerAsync(cts.Token));
                }
            }
        }

        // ---------------- reverse (follower → leading) ----------------

        /// <summary>
        /// Reverse hop entry point: the follower's latest state is
        /// <paramref name="followerState"/>. Only a frequency change larger than the
        /// follower's resolution schedules the reverse worker; latest wins, exactly
        /// like the forward path.
        /// </summary>
        public void NotifyFollowerChanged(RadioState followerState)
        {
            // Reverse hops are only considered on bidirectional links. On one-way links the
            // reverse state is never touched.
            if (disposed || followerState == null || !link.Bidirectional)
            {
                return;
            }

            long followerFrequency;
            long resolution;

            string frequencyVfo = PrimaryVfo(followerState);
            if (!followerState.Vfos.TryGetValue(frequencyVfo, out VfoState? followerVfo))
            {
                return;
            }

            followerFrequency = followerVfo.Frequency;
            resolution = FloorResolution(followerState.FrequencyResolution);

            lock (reverseGate)
            {
                // The first follower report after construction only records a baseline. Without
                // it, that first report would look like a user change and be pushed back to the
                // leader.
                if (lastReverseForwardedFrequencyLocked == null)
                {
                    // Establish the baseline before any reverse hop can fire.
                    lastReverseForwardedFrequencyLocked = followerFrequency;
                    return;
                }

                // A change within the follower's tolerance (at least 10 Hz) is ignored, but the
                // baseline still moves to the newest value. Each comparison is therefore against
                // the last report, not the last frequency that fired.
                if (Math.Abs(followerFrequency - lastReverseForwardedFrequencyLocked.Value) <= resolution)
                {
                    // No material frequency change and no worker needed now.
                    lastReverseForwardedFrequencyLocked = followerFrequency;
                    return;
                }

                // The baseline is updated before scheduling, so a repeat report of the same
                // frequency does not schedule again.
                lastReverseForwardedFrequencyLocked = followerFrequency;
                pendingReverse = followerState; // latest wins
                if (reverseWorker == null || reverseWorker.IsCompleted)
                {
                    reverseWorker = Task.Run(() => RunReverseWorkerAsync(cts.Token));
                }
            }
        }

        private async Task RunForwardWorkerAsync(CancellationToken stopToken)
        {
            try
            {
                // Each pass takes one pending state, waits the debounce, then applies. The loop
                // continues while new states keep arriving.
                while (!stopToken.IsCancellationRequested)
                {
                    RadioState? state;
                    lock (gate)
                    {
                        // The worker clears its own slot under the same lock Notify uses. A state
                        // stored after this point always finds no running worker and starts a
                        // fresh one, so no update is stranded.
                        if (pendingForward == null)
                        {
                            forwardWorker = null;
                            return;
                        }

                        state = pendingForward;
                        pendingForward = null;
                    }

                    try
                    {
                        // The debounce lets a fast-tuning leader settle. With the default 150 ms,
                        // only the value present after the quiet period is applied.
                        await Task.Delay(debounce, stopToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation here only comes from DisposeAsync. The worker slot is left
                        // as is, and disposal awaits this task.
                        return;
                    }

                    // Re-reading after the delay replaces the state taken before it with anything
                    // newer. A state that arrives during the apply itself is picked up on the next
                    // loop pass.
                    lock (gate)
                    {
                        // A newer state arrived during the debounce window: latest wins.
                        if (pendingForward != null)
                        {
                            state = pendingForward;
                            pendingForward = null;
                        }
                    }

                    // Applies are awaited inside the loop, so commands to one follower never
                    // overlap.
                    await ProcessForwardAsync(state, stopToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception ends this worker. Clearing the slot lets the next Notify
                // start a new one instead of waiting on a dead task.
                logger.LogError(ex, "Group follow worker error for follower {FollowerId}", followerId);
                lock (gate)
                {
                    forwardWorker = null;
                }
            }
        }

        private async Task RunReverseWorkerAsync(CancellationToken stopToken)
        {
            try
            {
                while (!stopToken.IsCancellationRequested)
                {
                    RadioState? state;
                    lock (reverseGate)
                    {
                        if (pendingReverse == null)
                        {
                            reverseWorker = null;
                            return;
                        }

                        state = pendingReverse;
                        pendingReverse = null;
                    }

                    try
                    {
                        // Same debounce and cancellation rules as the forward worker.
                        await Task.Delay(debounce, stopToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // A newer follower state received during the wait replaces the one taken
                    // before it.
                    lock (reverseGate)
                    {
                        // A newer state arrived during the debounce window: latest wins.
                        if (pendingReverse != null)
                        {
                            state = pendingReverse;
                            pendingReverse = null;
                        }
                    }

                    await ProcessReverseAsync(state, stopToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Group reverse worker error for follower {FollowerId}", followerId);
                lock (reverseGate)
                {
                    reverseWorker = null;
                }
            }
        }

        /// <summary>
        /// One forward coalescing window: resolve the follower, build the plan and
        /// apply frequency first, then mode.
        /// </summary>
        private async Task ProcessForwardAsync(RadioState leadingState, CancellationToken stopToken)
        {
            // The follower is resolved on every pass, because the handler can be replaced or
            // disconnected between windows. Anything other than Connected skips this window
            // silently.
            IRadioHandler? follower = resolveFollower();
            if (follower == null || follower.ConnectionState != ConnectionState.Connected)
            {
                return;
            }

            // The plan compares against the follower's state as reported now. A follower already
            // on frequency leads to a no-op rather than a redundant command.
            RadioState followerState = follower.CurrentState;
            ReconcilePlan? plan = BuildPlan(leadingState, followerState);
            if (plan == null)
            {
                return;
            }

            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
            timeoutSource.CancelAfter(applyTimeout);
            CancellationToken token = timeoutSource.Token;

            if (plan.RadioFrequency is long frequency)
            {
                // The baseline is set before sending and even for no-op plans, when the target is
                // the follower's primary VFO. When the follower
                // then reports this frequency, NotifyFollowerChanged treats it as an echo and does
                // not bounce it back to the leader.
                lock (reverseGate)
                {
                    // The follower will report this frequency; it is not a reverse change.
                    if (string.Equals(plan.FollowerVfo, PrimaryVfo(followerState), StringComparison.Ordinal))
                    {
                        lastReverseForwardedFrequencyLocked = frequency;
                    }
                }

                if (plan.FrequencyIsNoOp)
                {
                    logger.LogDebug(
                        "Group follow '{Leading}'→'{Follower}': follower already at {Frequency}, frequency apply skipped.",
                        leadingId, followerId, frequency);
                }
                else
                {
                    // Frequency is applied and awaited before mode is sent, so the two commands
                    // never run in parallel on the follower.
                    await ApplyWithTxGuardAsync(follower,
                        "setFrequency",
                        frequency.ToString(),
                        () => follower.SetFrequencyAsync(frequency, ct: token),
                        null,
                        false).ConfigureAwait(false);
                }
            }
            else if (plan.FrequencySkipReason != null)
            {
                RecordForwardSkip(plan.FrequencySkipReason);
                Log(follower, "Follow: frequency skipped — " + plan.FrequencySkipReason + ".");
                // The target shown in a skipped-frequency marker is the leader's raw active-VFO
                // frequency, or "?" when that VFO is absent, because no mapped value exists.
                RecordForwardOnWire(
                    "setFrequency",
                    leadingState.Vfos.GetValueOrDefault(leadingState.ActiveVfo)?.Frequency.ToString() ?? "?",
                    null,
                    "skip",
                    plan.FrequencySkipReason);
            }

            // Mode is attempted even when the frequency failed or was skipped. A frequency problem
            // does not block the mode.
            if (plan.ModeToApply != null)
            {
                bool applied = await ApplyWithTxGuardAsync(follower,
                    "setMode",
                    plan.ModeLeading ?? plan.ModeToApply,
                    () => follower.SetModeAsync(plan.ModeToApply!, ct: token),
                    plan.ModeToApply,
                    plan.ModeIsProxy).ConfigureAwait(false);

                // The proxy log line is written only when the command succeeded. Failures are
                // already logged inside ApplyWithTxGuardAsync.
                if (applied && plan.ModeIsProxy)
                {
                    Log(follower,
                        $"Follow: mode {plan.ModeLeading} unsupported on the follower; proxied as {plan.ModeToApply}.");
                }
            }
            else if (plan.ModeSkipped)
            {
                RecordForwardSkip(SkipModeNotSupported);
                Log(follower, "Follow: mode " + plan.ModeLeading + " has no supported candidate on the follower (skipping, not forcing).");
                RecordForwardOnWire("setMode", plan.ModeLeading ?? "?", null, "skip", SkipModeNotSupported);
            }
        }

        /// <summary>
        /// One reverse coalescing window: resolve the leading radio, map the follower's
        /// frequency into the leading radio's coordinate space and apply it there,
        /// unless the leading radio already reports it within its resolution.
        /// </summary>
        private async Task ProcessReverseAsync(RadioState followerState, CancellationToken stopToken)
        {
            // Reverse hops need a connected leader. When resolveLeading was not supplied, it
            // always returns null and the reverse path stops here.
            IRadioHandler? leadingRadio = resolveLeading();
            if (leadingRadio == null || leadingRadio.ConnectionState != ConnectionState.Connected)
            {
                return;
            }

            // The follower's primary VFO is used here, not its active VFO as in the forward plan,
            // so both directions agree on the followed VFO only when these coincide.
            string followedVfo = PrimaryVfo(followerState);
            if (!followerState.Vfos.TryGetValue(followedVfo, out VfoState? followedVfoState))
            {
                return;
            }

            RadioState leadingState = leadingRadio.CurrentState;
            string leadingVfo = PrimaryVfo(leadingState);
            long? target = ComputeReverseFrequency(
                followedVfoState.Frequency,
                followedVfo,
                leadingVfo,
                leadingState.FrequencyResolution,
                out string? skipReason);
            if (target == null)
            {
                RecordReverseSkip(skipReason);
                Log(leadingRadio, "Reverse: frequency skipped — " + skipReason + ".");
                RecordReverseOnWire(followedVfoState.Frequency.ToString(), "skip", skipReason);
                return;
            }

            // Tolerance is the leader's resolution floored at 10 Hz. A leader already within it
            // gets no command, so a forwarded value echoed back becomes a no-op.
            if (leadingState.Vfos.TryGetValue(leadingVfo, out VfoState? leadingVfoState) &&
                Math.Abs(leadingVfoState.Frequency - target.Value) <= FloorResolution(leadingState.FrequencyResolution))
            {
                logger.LogDebug(
                    "Group reverse '{Leading}'/'{Following}': leading already at {Target}, reverse apply skipped.",
                    leadingId, followerId, target.Value);
                return;
            }

            // reverseApply expects a client-side frequency, so the server-side target is converted
            // back through the leading VFO's offset. The status markers still report the
            // server-side target.
            VfoFrequencyOffsetConfiguration leadingOffset = offsetLookup(leadingId, leadingVfo);
            long clientFrequency = FrequencyOffsetBoundary.ToClientFrequency(target.Value, leadingOffset);

            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
            timeoutSource.CancelAfter(applyTimeout);

            try
            {
                ResponseMessage response = await reverseApply(clientFrequency, leadingVfo, timeoutSource.Token).ConfigureAwait(false);
                if (response.Success)
                {
                    RecordReverseApplySuccess();
                    RecordReverseOnWire(target.Value.ToString(), "success", null);
                }
                else if (response.Error?.Code == SkipTxInProgress)
                {
                    RecordReverseSkip(SkipTxInProgress);
                    Log(leadingRadio, "Reverse: leading radio is transmitting; frequency apply skipped.");
                    RecordReverseOnWire(target.Value.ToString(), "skip", SkipTxInProgress);
                }
                else
                {
                    RecordReverseApplyError();
                    string message = response.Error?.Message ?? response.Error?.Code ?? "apply failed";
                    Log(leadingRadio, $"Reverse apply of frequency {target.Value} rejected: {message}.");
                    RecordReverseOnWire(target.Value.ToString(), "error", message);
                }
            }
            catch (OperationCanceledException)
            {
                RecordReverseApplyError();
                Log(leadingRadio, $"Reverse apply of {target.Value} cancelled (timeout).");
                RecordReverseOnWire(target.Value.ToString(), "error", "cancelled");
            }
            catch (Exception ex)
            {
                RecordReverseApplyError();
                Log(leadingRadio, $"Reverse apply of {target.Value} error: {ex.Message}.");
                RecordReverseOnWire(target.Value.ToString(), "error", ex.Message);
            }
        }

        /// <summary>
        /// Map a follower-side frequency into the leading radio's coordinate space:
        /// through the follower's per-VFO offset to the client frequency, then
        /// through the leading radio's offset, snapped to the leading radio's grid.
        /// Without an offset-mapped frequency basis the raw frequency is snapped.
        /// </summary>
        /// <param name="followerFrequency">The follower radio's followed-VFO frequency.</param>
        /// <param name="followerVfo">The follower radio's followed VFO.</param>
        /// <param name="leadingVfo">The leading radio's primary VFO.</param>
        /// <param name="leadingResolution">The leading radio's step size.</param>
        /// <param name="skipReason">Null on success; <see cref="SkipFrequencyOutOfRange"/> when no positive frequency results.</param>
        private long? ComputeReverseFrequency(
            long followerFrequency,
            string followerVfo,
            string leadingVfo,
            int leadingResolution,
            out string? skipReason)
        {
            skipReason = null;

            // Without the "display" basis, offsets are ignored entirely and the follower's raw
            // frequency is only validated and snapped to the leader's step.
            if (!UsesOffsetFrequencyBasis())
            {
                if (followerFrequency <= 0)
                {
                    skipReason = SkipFrequencyOutOfRange;
                    return null;
                }

                return SnapToReceiverGrid(followerFrequency, leadingResolution);
            }

            try
            {
                // This is the inverse of the forward mapping. The follower's offset is removed
                // first, giving the shared client frequency, and then the leader's offset is
                // applied.
                VfoFrequencyOffsetConfiguration followerOffset = offsetLookup(followerId, followerVfo);
                long clientFrequency = FrequencyOffsetBoundary.ToClientFrequency(followerFrequency, followerOffset);

                VfoFrequencyOffsetConfiguration leadingOffset = offsetLookup(leadingId, leadingVfo);
                long serverFrequency = FrequencyOffsetBoundary.ToServerFrequency(
                    FrequencyOffsetBoundary.NormalizeInboundClientFrequency(clientFrequency, leadingOffset),
                    leadingOffset);

                // The positive check comes after both offsets because an offset can push a valid
                // input to zero or below.
                if (serverFrequency <= 0)
                {
                    skipReason = SkipFrequencyOutOfRange;
                    return null;
                }

                return SnapToReceiverGrid(serverFrequency, leadingResolution);
            }
            catch (OverflowException)
            {
                // A frequency too close to long.MaxValue cannot be offset-adjusted;
                // skip rather than fault the worker.
                skipReason = SkipFrequencyOutOfRange;
                return null;
            }
        }

        /// <summary>
        /// Compute the leading command plan from current state — PURE and
        /// internal (NOT just private) so tests can invoke it directly.
        ///
        /// - The followed VFO on the leading radio comes from <see cref="PrimaryVfo"/>;
        ///   the plan targets the follower's active VFO.
        /// - The frequency is offset-mapped and snapped to the follower's grid. Within
        ///   <see cref="FloorResolution(int)"/> of the follower's current frequency the
        ///   apply is marked as a no-op.
        /// - The mode is resolved against the follower's supported modes, with proxy
        ///   candidates tried in order.
        /// </summary>
        internal ReconcilePlan? BuildPlan(RadioState leadingState, RadioState followerState)
        {
            // If the leader's state has no entry for its primary VFO, there is nothing to follow
            // and no plan is made. Callers treat null as "do nothing this window".
            string sourceVfo = PrimaryVfo(leadingState);
            if (!leadingState.Vfos.TryGetValue(sourceVfo, out VfoState? sourceVfoState))
            {
                return null;
            }

            // Forward hops always land on the follower's active VFO, whatever VFO the leader is
            // following.
            var plan = new ReconcilePlan
            {
                FollowerVfo = followerState.ActiveVfo,
            };

            long? fwdFreq = ComputeRadioFrequency(
                sourceVfoState.Frequency,
                sourceVfo,
                plan.FollowerVfo,
                followerState.FrequencyResolution,
                out string? freqSkipReason);
            plan.RadioFrequency = fwdFreq;
            plan.FrequencySkipReason = freqSkipReason;

            // The no-op tolerance is the follower's resolution floored at 10 Hz. For example, with
            // a follower at 14,074,005 and a target of 14,074,000, the difference of 5 makes this
            // a no-op.
            if (fwdFreq != null && followerState.Vfos.TryGetValue(plan.FollowerVfo, out VfoState? followerActiveVfoState) &&
                Math.Abs(followerActiveVfoState.Frequency - (long)fwdFreq) <= FloorResolution(followerState.FrequencyResolution))
            {
                plan.FrequencyIsNoOp = true;
            }

            plan.ModeLeading = sourceVfoState.Mode;
            // Mode is resolved even when the frequency is skipped, so the two outcomes are
            // independent.
            ApplyMode(sourceVfoState.Mode, followerState.SupportedModes, plan);

            return plan;
        }

        /// <summary>
        /// Pick the followed VFO: "VFO A" when the radio exposes it, otherwise the
        /// radio's first published VFO.
        /// </summary>
        internal static string PrimaryVfo(RadioState state)
        {
            // The match on "VFO A" is exact and case-sensitive. With no published VFOs, "VFO A" is
            // still returned, and callers then fail their dictionary lookup and stop.
            return state.AvailableVfos.FirstOrDefault(v => string.Equals(v, "VFO A", StringComparison.Ordinal))
                ?? state.AvailableVfos.FirstOrDefault()
                ?? "VFO A";
        }

        /// <summary>
        /// Compute the follower's radio frequency: through the leading radio's per-VFO
        /// offset to the client frequency, then through the follower's offset, snapped
        /// to the follower's grid. Without an offset-mapped frequency basis the raw
        /// frequency is snapped.
        /// </summary>
        /// <param name="leadingFrequency">Leading radio's reported frequency.</param>
        /// <param name="sourceVfo">VFO on the leading radio.</param>
        /// <param name="destVfo">The follower radio's VFO the hop lands on.</param>
        /// <param name="destResolution">Follower's step size.</param>
        /// <param name="skipReason">Null on success; SkipFrequencyOutOfRange when the mapping produced a non-positive frequency.</param>
        private long? ComputeRadioFrequency(
            long leadingFrequency,
            string sourceVfo,
            string destVfo,
            int destResolution,
            out string? skipReason)
        {
            skipReason = null;

            // The "display" basis, case-insensitive, is the only value that enables offset
            // mapping. Any other value, including null, snaps the raw frequency.
            if (!UsesOffsetFrequencyBasis())
            {
                if (leadingFrequency <= 0)
                {
                    skipReason = SkipFrequencyOutOfRange;
                    return null;
                }

                return SnapToReceiverGrid(leadingFrequency, destResolution);
            }

            try
            {
                // Source mapping: leading radio's frequency → client frequency.
                VfoFrequencyOffsetConfiguration sourceOffset =
                    offsetLookup(leadingId, sourceVfo);
                // The source offset belongs to the leader's followed VFO and the destination
                // offset to the follower's target VFO, so different per-VFO offsets on each side
                // are respected.
                long clientFrequency =
                    FrequencyOffsetBoundary.ToClientFrequency(leadingFrequency, sourceOffset);

                // Destination mapping: client frequency → follower's frequency
                // for the destination VFO.
                VfoFrequencyOffsetConfiguration destOffset =
                    offsetLookup(followerId, destVfo);
                long serverFrequency =
                    FrequencyOffsetBoundary.ToServerFrequency(
                        FrequencyOffsetBoundary.NormalizeInboundClientFrequency(clientFrequency, destOffset),
                        destOffset);

                // The positive check comes after mapping because the offsets can turn a valid
                // leader frequency into zero or a negative value.
                if (serverFrequency <= 0)
                {
                    skipReason = SkipFrequencyOutOfRange;
                    return null;
                }

                return SnapToReceiverGrid(serverFrequency, destResolution);
            }
            catch (OverflowException)
            {
                // A frequency too close to long.MaxValue cannot be offset-adjusted;
                // skip rather than fault the worker.
                skipReason = SkipFrequencyOutOfRange;
                return null;
            }
        }

        /// <summary>
        /// Snap a frequency to the receiving radio's grid — nearest multiple of
        /// <paramref name="frequencyResolution"/>, halves rounded up. Resolutions of 1
        /// or less leave the frequency unchanged.
        /// </summary>
        private static long SnapToReceiverGrid(long frequency, int frequencyResolution)
        {
            // A resolution of 0, 1 or negative means no grid, and the frequency passes through
            // unchanged.
            if (frequencyResolution <= 1)
            {
                return frequency;
            }

            // Callers only pass positive frequencies. With a positive value the remainder is
            // non-negative, and the round-half-up rule holds.
            long remainder = frequency % frequencyResolution;
            if (remainder == 0)
            {
                return frequency;
            }

            long floored = frequency - remainder;
            // For example, with a step of 10, 14,074,034 has remainder 4 and snaps down to
            // 14,074,030, while 14,074,035 has remainder 5 and snaps up to 14,074,040.
            if (remainder * 2 < frequencyResolution)
            {
                return floored;
            }

            return floored + frequencyResolution;
        }

        /// <summary>
        /// Comparison tolerance for a radio's reported resolution, never finer than 10 Hz.
        /// </summary>
        private static long FloorResolution(int frequencyResolution)
            => Math.Max((long)frequencyResolution, 10L);

        private static void ApplyMode(string mode, IReadOnlyList<string> followerSupportedModes, ReconcilePlan plan)
        {
            // The first candidate is the leader's own mode after normalisation, and any later ones
            // are proxies in order of preference.
            string[] candidates = ModeProxy.ResolveCandidates(OperatingModes.Normalize(mode));
            var supported = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The follower's modes are keyed by their normalised form, and the first spelling wins
            // for duplicates. The follower's own spelling is what gets sent.
            foreach (string item in followerSupportedModes)
            {
                string normalized = OperatingModes.Normalize(item);
                if (!supported.ContainsKey(normalized))
                {
                    supported[normalized] = item;
                }
            }

            for (int i = 0; i < candidates.Length; i++)
            {
                if (supported.TryGetValue(candidates[i], out string? match))
                {
                    plan.ModeToApply = match;
                    plan.ModeIsProxy = i > 0; // any candidate after the first is a proxy
                    return;
                }
            }

            // When no candidate matches, the mode is skipped rather than forced. ModeToApply stays
            // null, and that null is what ProcessForwardAsync checks.
            plan.ModeSkipped = true;
        }

        /// <summary>
        /// One forward apply. Returns true when the command succeeded; failures,
        /// cancellations (timeout) and exceptions are logged and recorded.
        /// </summary>
        private async Task<bool> ApplyWithTxGuardAsync(
            IRadioHandler follower,
            string commandLabel,
            string targetValue,
            Func<Task<CommandResult>> send,
            string? appliedValue,
            bool isProxy)
        {
            try
            {
                // A send that fails is reported through three paths: a rejected result, a
                // cancellation from the timeout or disposal token, and any other exception. Each
                // counts as one forward error and returns false, so the caller never sees an
                // exception.
                CommandResult result = await send().ConfigureAwait(false);
                if (result.Success)
                {
                    RecordForwardApplySuccess(commandLabel);
                    if (isProxy)
                    {
                        // A direct success is logged only at Debug. A proxied success always
                        // leaves a Warning-level wire marker, because the outcome is not
                        // "success".
                        RecordForwardOnWire(commandLabel, targetValue, appliedValue, "proxied", null);
                    }
                    else
                    {
                        logger.LogDebug("Group follow '{Leading}'→'{Follower}': applied {Command} {Target}",
                            leadingId, followerId, commandLabel, targetValue);
                    }
                    return true;
                }

                RecordForwardApplyError();
                string message = result.ErrorMessage ?? result.ErrorCode ?? "apply failed";
                Log(follower,
                    $"Follow apply {commandLabel} ({targetValue}) rejected: {message}.");
                RecordForwardOnWire(commandLabel, targetValue, null, "error", message);
                return false;
            }
            catch (OperationCanceledException)
            {
                RecordForwardApplyError();
                Log(follower,
                    $"Follow apply {commandLabel} ({targetValue}) cancelled (timeout).");
                RecordForwardOnWire(commandLabel, targetValue, null, "error", "cancelled");
                return false;
            }
            catch (Exception ex)
            {
                RecordForwardApplyError();
                Log(follower,
                    $"Follow apply {commandLabel} ({targetValue}) error: {ex.Message}.");
                RecordForwardOnWire(commandLabel, targetValue, null, "error", ex.Message);
                return false;
            }
        }

        private bool UsesOffsetFrequencyBasis()
        {
            return string.Equals(link.FrequencyBasis, "display", StringComparison.OrdinalIgnoreCase);
        }

        private static void Log(IRadioHandler radio, string text)
        {
            // Writing to the radio's log must never interrupt a reconcile, so any exception from
            // it is discarded.
            try { radio.RadioLog("group-follow", text); } catch { /* live log buffer write is best-effort */ }
        }

        /// <summary>
        /// Forward wire marker. Successes are logged at Debug, everything else at Warning.
        /// </summary>
        private void RecordForwardOnWire(string action, string targetValue, string? appliedValue, string outcome, string? detail)
        {
            string appliedPart = appliedValue == null ? string.Empty : " applied=" + appliedValue;
            string detailPart = detail == null ? string.Empty : " detail=\"" + detail + "\"";
            string text = $"follow leader={leadingId} follower={followerId} action={action} target={targetValue}{appliedPart} outcome={outcome}{detailPart}";
            // Only the exact outcome "success" is logged at Debug. "skip", "proxied" and "error"
            // all go to Warning.
            if (outcome == "success")
            {
                logger.LogDebug("Group wire: {Detail}", text);
                return;
            }

            logger.LogWarning("Group wire: {Detail}", text);
        }

        private void RecordForwardApplySuccess(string action)
        {
            lock (statusGate)
            {
                lastForwardAction = action;
                lastForwardSuccess = true;
                lastForwardSuccessAt = DateTime.UtcNow;
            }
        }

        private void RecordForwardApplyError()
        {
            lock (statusGate)
            {
                forwardErrorCount++;
                // Errors are counted, but the last success time is kept, so status still shows
                // when the last apply worked.
                lastForwardSuccess = false;
            }
        }

        private void RecordForwardSkip(string reason)
        {
            lock (statusGate)
            {
                lastSkipReason = reason;
                // A skip marks the last outcome as unsuccessful without raising the error count.
                lastForwardSuccess = false;
            }
        }

        private void RecordReverseApplySuccess()
        {
            lock (statusGate)
            {
                lastReverseAction = "setFrequency";
                lastReverseSuccess = true;
                lastReverseSuccessAt = DateTime.UtcNow;
            }
        }

        private void RecordReverseApplyError()
        {
            lock (statusGate)
            {
                reverseErrorCount++;
                lastReverseSuccess = false;
            }
        }

        private void RecordReverseSkip(string? reason)
        {
            lock (statusGate)
            {
                lastReverseSkipReason = reason;
                lastReverseSuccess = false;
            }
        }

        /// <summary>
        /// Reverse wire marker. Successes are logged at Debug, everything else at Warning.
        /// </summary>
        private void RecordReverseOnWire(string targetValue, string outcome, string? detail)
        {
            string detailPart = detail == null ? string.Empty : " detail=\"" + detail + "\"";
            string text = $"follow reverse leader={leadingId} follower={followerId} action=setFrequency target={targetValue} outcome={outcome}{detailPart}";
            if (outcome == "success")
            {
                logger.LogDebug("Group wire: {Detail}", text);
                return;
            }

            logger.LogWarning("Group wire: {Detail}", text);
        }

        /// <summary>
        /// All fields are copied under one lock, so a reader never sees a success flag from one
        /// apply paired with a timestamp from another.
        /// </summary>
        public void PopulateStatus(FollowStatus status)
        {
            lock (statusGate)
            {
                status.LastForwardAction = lastForwardAction;
                status.LastForwardSuccess = lastForwardSuccess;
                status.LastForwardSuccessAt = lastForwardSuccessAt;
                status.ForwardErrorCount = forwardErrorCount;
                status.LastSkipReason = lastSkipReason;
                status.Bidirectional = link.Bidirectional;
                status.LastReverseAction = lastReverseAction;
                status.LastReverseSuccess = lastReverseSuccess;
                status.LastReverseSuccessAt = lastReverseSuccessAt;
                status.ReverseErrorCount = reverseErrorCount;
                status.LastReverseSkipReason = lastReverseSkipReason;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Disposal runs once. Later calls return at once, and the volatile flag also stops new
            // Notify calls from scheduling work.
            if (disposed)
            {
                return;
            }
            disposed = true;

            // Cancellation comes first so that workers waiting on the debounce or an apply wind
            // down before they are awaited.
            try { cts.Cancel(); } catch { /* already cancelling */ }

            Task? forwardTask;
            lock (gate)
            {
                forwardTask = forwardWorker;
            }

            // Worker faults are already logged inside the worker, so they are swallowed here so
            // that disposal always completes.
            if (forwardTask != null) { try { await forwardTask.ConfigureAwait(false); } catch { } }

            Task? reverseTask;
            lock (reverseGate)
            {
                reverseTask = reverseWorker;
            }

            if (reverseTask != null) { try { await reverseTask.ConfigureAwait(false); } catch { } }

            // The token source is disposed only after both workers have finished, because they
            // still read its token.
            cts.Dispose();
        }
    }
}
