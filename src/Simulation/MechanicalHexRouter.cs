/*
 * Drives a six-facet rotor that takes lines off one shared FIFO queue and groups them into
 * six-line frames, one line per channel. Each Step advances the physics model, using the head
 * line's cost as load, turns the wrapped angle into a cumulative angle, and adds rotational work.
 * It then, in this order, lets facets whose capture angle has been passed try to take the queue
 * head, pads a partial frame that has stalled too long, and flushes once every facet holds a line.
 * A flush appends the frame to Channels and raises FlushCompleted with a stats snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HexSimApp.Simulation
{
    /// <summary>
    /// Mechanical rotational hexagonal router.
    /// Each of 6 facets corresponds to a channel. As the rotor turns, a facet faces some channel;
    /// during that window, if the channel has a ready line and rotational work budget is sufficient, the line is transferred.
    /// Line cost (hex string length) consumes rotational 'energy' (work). Heavy load increases slip / delay.
    /// </summary>
    public class MechanicalHexRouter
    {
        /// <summary>
        /// The physics angle is wrapped to one turn, so the router tracks unwrapped progress
        /// itself.
        /// </summary>
        private readonly PhysicsModel _physics;
        public double Angle => _physics.Angle;
        /// <summary>
        /// Total forward rotation since Reset, which never decreases; capture thresholds and stall
        /// timing are both measured on it.
        /// </summary>
        private double _cumulativeAngle;
        private double _lastNormalizedAngle;
        private double _work; // arbitrary scalar
                             // Work is consumed only for delivered hexadecimal characters
        private double _peakWork;
        /// <summary>
        /// Whole turns completed, derived from the cumulative angle; it only grows until Reset.
        /// </summary>
        public int RotationCount { get; private set; }
        private long _flushCount;
        private long _deliveredLines;
        /// <summary>
        /// Sum of creation-to-flush ages of delivered lines, PAD fillers included; Snapshot divides
        /// it by _deliveredLines.
        /// </summary>
        private double _totalLatencySeconds;

        /// <summary>
        /// Per-facet capture state; a facet holds at most one staged line until the frame is
        /// flushed.
        /// </summary>
        private class Facet
        {
            public int Index; // 0..5 channel binding
            public double NextCaptureAngle; // cumulative angle threshold for next capture attempt
            public CodeLine Staged; // line already taken (waiting for completion)
            public long Captures;
            public long Slips;
            public long Misses;
        }

        private readonly Facet[] _facets = new Facet[6];
        private const double SegmentAngle = Math.PI * 2.0 / 6.0; // 60° per facet
        private const double WorkPerChar = 1.0; // payload cost
        public Channel[] Channels { get; } = new Channel[6];

        // No advanced scheduling: strict architecture
        public bool AutoPadOnStall { get; set; } = true; // inject [PAD] if partial for too long
        public double StallRotationAllowance { get; set; } = 1.0; // rotations to allow partial staging

        /// <summary>
        /// True while one to five facets are staged; _partialStartCumulativeAngle records where
        /// that began.
        /// </summary>
        private bool _partialActive;
        private double _partialStartCumulativeAngle;
        /// <summary>
        /// One FIFO for all channels, and only its head is eligible for capture, so lines leave in
        /// enqueue order.
        /// </summary>
        private readonly Queue<CodeLine> _multiplexQueue = new Queue<CodeLine>();

        /// <summary>
        /// Raised synchronously inside Step after staged lines are cleared, so the snapshot shows
        /// no facet as staged.
        /// </summary>
        public event Action<RouterStats, CodeLine[]> FlushCompleted; // stats + 6 lines (PAD if missing)

        public class RouterStats
        {
            public int PendingLines { get; set; }
            public double Work { get; set; }
            public double PeakWork { get; set; }
            public long FlushCount { get; set; }
            public long DeliveredLines { get; set; }
            public double AvgLatencySeconds { get; set; }
            public FacetStats[] Facets { get; set; }
        }

        public class FacetStats
        {
            public int Index { get; set; }
            public long Captures { get; set; }
            public long Slips { get; set; }
            public long Misses { get; set; }
            public bool Staged { get; set; }
        }

        public MechanicalHexRouter(PhysicsModel physics)
        {
            _physics = physics;
            for (int i = 0; i < 6; i++) Channels[i] = new Channel();
            for (int f = 0; f < 6; f++)
            {
                // Facet f first becomes eligible after f × 60° of rotation (facet 0 at once, facet
                // 5 at 300°), and later attempts come one full turn apart.
                _facets[f] = new Facet { Index = f, NextCaptureAngle = f * SegmentAngle };
            }
            _lastNormalizedAngle = 0;
            _cumulativeAngle = 0;
            RotationCount = 0;
        }

        /// <summary>
        /// A line is captured only by the facet whose Index equals its ChannelIndex.
        /// </summary>
        public void Enqueue(CodeLine line) => _multiplexQueue.Enqueue(line);

        public void Step(double dt, double speedMult)
        {
            // Only the head line loads the rotor; PhysicsModel lowers torque by CostFactor per
            // character, e.g. a 100-char head cuts the default 3.0 to 2.0 before the speed
            // multiplier.
            int loadCost = _multiplexQueue.Count > 0 ? _multiplexQueue.Peek().Cost : 0;
            _physics.Step(dt, loadCost, speedMult);
            double normalized = NormalizeAngle(_physics.Angle);
            // Assumes less than one full turn per step; e.g. prev 6.0 and now 0.2 give 0.2 − 6.0 +
            // 2π ≈ 0.48 rad.
            double deltaAngle = ForwardDelta(_lastNormalizedAngle, normalized);
            _lastNormalizedAngle = normalized;
            _cumulativeAngle += deltaAngle;
            // Truncation gives completed turns; e.g. 13 rad / 2π ≈ 2.07 → 2.
            int currentRotation = (int)(_cumulativeAngle / (Math.PI * 2.0));
            if (currentRotation > RotationCount)
            {
                RotationCount = currentRotation;
            }

            // Rotation accumulates work that serves as the payload transfer budget
            _work += deltaAngle * (_physics.Omega + 0.1);
            // The work added just above is angle × (Omega + 0.1); e.g. 0.5 rad at Omega 2 adds
            // 1.05, and the peak keeps the highest budget ever held.
            if (_work > _peakWork) _peakWork = _work;

            // Captures come first, then padding, then flush, so a frame completed or padded in
            // this step is emitted in the same step.
            ProcessFacets();
            HandleStallDetection();
            TryFlush();
        }

        private void ProcessFacets()
        {
            // With an empty queue thresholds do not advance, so once lines arrive each facet
            // replays one attempt for every turn it skipped.
            if (_multiplexQueue.Count == 0) return;
            bool progress = true;
            // Passes repeat while any facet fired; the inner loop catches up when one step covered
            // several turns, moving the threshold a full turn per attempt.
            while (progress)
            {
                progress = false;
                foreach (var f in _facets)
                {
                    while (_cumulativeAngle >= f.NextCaptureAngle)
                    {
                        AttemptCapture(f);
                        f.NextCaptureAngle += Math.PI * 2.0;
                        progress = true;
                        // Stops as soon as the queue empties, leaving the remaining thresholds
                        // where they are.
                        if (_multiplexQueue.Count == 0) return;
                    }
                }
            }
        }
        /// <summary>
        /// A staged facet or an empty queue counts nothing; a head for another channel is a miss;
        /// too little work is a slip that keeps the head; otherwise work is charged and the line is
        /// staged and dequeued.
        /// </summary>
        private void AttemptCapture(Facet f)
        {
            // Already staged for this frame?
            if (f.Staged != null) return;
            if (_multiplexQueue.Count == 0) return;
            // A head whose facet is already staged blocks the whole queue until that frame
            // flushes, which may need padding.
            var head = _multiplexQueue.Peek();
            if (head.ChannelIndex != f.Index)
            {
                // Wrong facet to accept; counted as a miss – strict slot discipline
                f.Misses++;
                return;
            }
            // Equals Cost because WorkPerChar is 1; e.g. a 12-char line needs at least 12 work.
            double cost = head.Content.Length * WorkPerChar;
            if (_work < cost)
            {
                f.Slips++;
                return; // hold it until future budget allows
            }
            _work -= cost;
            f.Staged = head;
            f.Captures++;
            _multiplexQueue.Dequeue();
        }

        private void HandleStallDetection()
        {
            int stagedCount = _facets.Count(f => f.Staged != null);
            // A full frame of six leaves the flag for TryFlush to clear.
            if (stagedCount > 0 && stagedCount < 6)
            {
                if (!_partialActive)
                {
                    _partialActive = true;
                    // Padding is checked only on later steps, so at least one more Step is needed.
                    _partialStartCumulativeAngle = _cumulativeAngle;
                }
                else
                {
                    // If partial frame completion isn't achieved quickly, inject PAD lines so each facet still emits
                    if (AutoPadOnStall)
                    {
                        // E.g. with a partial frame from 10 rad and allowance 1.0, padding happens
                        // once cumulative reaches 10 + 2π ≈ 16.28 rad.
                        double rotationsPassed = (_cumulativeAngle - _partialStartCumulativeAngle) / (Math.PI * 2);
                        if (rotationsPassed >= StallRotationAllowance)
                        {
                            foreach (var f in _facets)
                            {
                                // PAD lines are created now, so they count as delivered lines with
                                // near-zero latency.
                                if (f.Staged == null)
                                {
                                    // PAD content denotes filler.
                                    f.Staged = new CodeLine("[PAD]", f.Index);
                                }
                            }
                            // Do not force an immediate output, allow flush
                        }
                    }
                }
            }
            else if (stagedCount == 0)
            {
                // With nothing staged the timer resets, so the next partial frame starts fresh.
                _partialActive = false;
            }
        }

        private void TryFlush()
        {
            for (int i = 0; i < 6; i++) if (_facets[i].Staged == null) return;
            // One timestamp for the whole frame, so every line's latency is measured to the same
            // instant.
            var now = DateTime.UtcNow;
            var lines = new CodeLine[6];
            for (int i = 0; i < 6; i++)
            {
                var f = _facets[i];
                var line = f.Staged;
                f.Staged = null;
                // Placed by facet Index, so lines[i] holds channel i's line.
                lines[f.Index] = line;
                Channels[f.Index].Lines.Add(line);
                _deliveredLines++;
                _totalLatencySeconds += (now - line.CreatedUtc).TotalSeconds;
            }
            _flushCount++;
            _partialActive = false;
            // The snapshot is taken after staging is cleared and the counters are updated.
            FlushCompleted?.Invoke(Snapshot(), lines);
        }

        /// <summary>
        /// Previews up to maxItems queued lines in delivery order without dequeuing; a negative
        /// value becomes 0 and a larger one returns all.
        /// </summary>
        public PrimaryItem[] GetPrimarySequence(int maxItems)
        {
            if (maxItems < 0) maxItems = 0;
            return _multiplexQueue.Take(maxItems).Select(l => new PrimaryItem { ChannelIndex = l.ChannelIndex, Length = l.Content.Length }).ToArray();
        }

        public struct PrimaryItem
        {
            public int ChannelIndex;
            public int Length;
        }

        /// <summary>
        /// Copies the current counters into new objects; average latency is 0 before anything is
        /// delivered.
        /// </summary>
        public RouterStats Snapshot()
        {
            return new RouterStats
            {
                PendingLines = _multiplexQueue.Count,
                Work = _work,
                PeakWork = _peakWork,
                FlushCount = _flushCount,
                DeliveredLines = _deliveredLines,
                AvgLatencySeconds = _deliveredLines > 0 ? _totalLatencySeconds / _deliveredLines : 0,
                Facets = _facets.Select(f => new FacetStats
                {
                    Index = f.Index,
                    Captures = f.Captures,
                    Slips = f.Slips,
                    Misses = f.Misses,
                    Staged = f.Staged != null
                }).ToArray()
            };
        }

        /// <summary>
        /// Clears router state only; the physics angle and speed stay as they are, so the reset
        /// previous angle of 0 matches only when physics is reset too.
        /// </summary>
        public void Reset()
        {
            _multiplexQueue.Clear();
            foreach (var f in _facets)
            {
                f.Staged = null; f.Captures = f.Slips = f.Misses = 0; f.NextCaptureAngle = f.Index * SegmentAngle;
            }
            foreach (var ch in Channels) ch.Lines.Clear();
            _cumulativeAngle = 0;
            _lastNormalizedAngle = 0;
            _work = 0; _peakWork = 0; _flushCount = 0; _deliveredLines = 0; _totalLatencySeconds = 0; RotationCount = 0; _partialActive = false;
        }

        /// <summary>
        /// Forward distance from prev to current, in [0, 2π).
        /// </summary>
        private static double ForwardDelta(double prev, double current)
        {
            double d = current - prev;
            if (d < 0) d += Math.PI * 2.0;
            return d;
        }

        private static double NormalizeAngle(double a)
        {
            // C# % keeps the dividend's sign, so negatives are shifted up; e.g. −1 → ≈5.28.
            a %= Math.PI * 2.0;
            if (a < 0) a += Math.PI * 2.0;
            return a;
        }
    }
}
