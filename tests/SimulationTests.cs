/*
 * Unit tests that step a SimulationEngine in fixed increments and check how queued code lines are
 * captured, padded, held, charged and cleared, by reading the router's FlushCompleted batches,
 * Channels, Snapshot and counters. Two shared helpers do the driving: CollectFlushes must be
 * attached before any stepping so that no batch is missed, and StepUntil turns a condition that
 * never comes true into a failed test. Each test builds its own engine, so no state carries
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HexSimApp.Simulation;
using Xunit;

namespace HexSimApp.Tests
{
    /// <summary>
    /// Drives SimulationEngine the way MainWindow does: Enqueue, Step with the timer's dt,
    /// FlushCompleted, Channels, Snapshot and Reset.
    /// </summary>
    public class SimulationTests
    {
        /// <summary>
        /// Each step is 0.016 s, so StepUntil's cap of 5000 steps covers 80 simulated seconds.
        /// </summary>
        private const double Dt = 0.016;

        /// <summary>
        /// Stops stepping as soon as done returns true; the final Assert makes reaching the
        /// 5000-step cap a failure rather than a silent pass.
        /// </summary>
        private static void StepUntil(SimulationEngine engine, Func<bool> done)
        {
            for (int i = 0; i < 5000 && !done(); i++) engine.Step(Dt);
            Assert.True(done());
        }

        /// <summary>
        /// The returned list is filled by the handler as the engine runs, so it stays empty until a
        /// flush actually happens.
        /// </summary>
        private static List<CodeLine[]> CollectFlushes(SimulationEngine engine)
        {
            var batches = new List<CodeLine[]>();
            engine.Router.FlushCompleted += (_, batch) => batches.Add(batch);
            return batches;
        }

        [Fact]
        public void OneLinePerChannel_FlushesOnceIndexedByChannel()
        {
            var engine = new SimulationEngine();
            var batches = CollectFlushes(engine);
            for (int ch = 0; ch < 6; ch++) engine.Enqueue(new CodeLine($"A{ch}", ch));

            StepUntil(engine, () => batches.Count > 0);
            // A further 500 steps (8 s) after the first flush give a second flush the chance to
            // appear, which Assert.Single would then reject.
            for (int i = 0; i < 500; i++) engine.Step(Dt);

            var batch = Assert.Single(batches);
            for (int ch = 0; ch < 6; ch++)
            {
                // Batch position equals channel index, so a flush is ordered by channel and not by
                // enqueue order.
                Assert.Equal(ch, batch[ch].ChannelIndex);
                Assert.Equal($"A{ch}", Assert.Single(engine.Router.Channels[ch].Lines).Content);
            }
            var stats = engine.Router.Snapshot();
            Assert.Equal(1, stats.FlushCount);
            Assert.Equal(6, stats.DeliveredLines);
            Assert.Equal(0, stats.PendingLines);
        }

        [Fact]
        public void PartialFrame_IsPaddedAfterAllowance_OrHeldWithoutAutoPad()
        {
            var engine = new SimulationEngine();
            var batches = CollectFlushes(engine);
            // Allows 2.0 rotations of waiting on a partial frame before the remaining facets are
            // padded.
            engine.Router.StallRotationAllowance = 2.0;
            engine.Enqueue(new CodeLine("B0", 0));

            StepUntil(engine, () => engine.Router.Snapshot().Facets[0].Staged);
            // The rotation count is read only once facet 0 is staged, so the later difference
            // measures the wait from staging to flush.
            int capturedAt = engine.Router.RotationCount;
            StepUntil(engine, () => batches.Count > 0);

            // The range accepts up to one rotation beyond the 2.0 allowance.
            Assert.InRange(engine.Router.RotationCount - capturedAt, 2, 3);
            Assert.Equal("B0", batches[0][0].Content);
            Assert.All(batches[0].Skip(1), l => Assert.Equal("[PAD]", l.Content));

            var held = new SimulationEngine();
            var heldBatches = CollectFlushes(held);
            // With auto padding off, 3000 steps (48 s) pass with only facet 0 staged and no flush
            // at all.
            held.Router.AutoPadOnStall = false;
            held.Enqueue(new CodeLine("B0", 0));
            for (int i = 0; i < 3000; i++) held.Step(Dt);

            Assert.Empty(heldBatches);
            Assert.Equal(new[] { true, false, false, false, false, false },
                held.Router.Snapshot().Facets.Select(f => f.Staged));
        }

        [Fact]
        public void CostlyLine_SlipsUntilWorkAllows_ThenIsPaidFor()
        {
            var engine = new SimulationEngine();
            // A 200-character line is expected to slip on the first step and stay pending until
            // enough work has built up.
            engine.Enqueue(new CodeLine(new string('F', 200), 0));

            engine.Step(Dt);
            var first = engine.Router.Snapshot();
            Assert.Equal(1, first.Facets[0].Slips);
            Assert.Equal(1, first.PendingLines);

            StepUntil(engine, () => engine.Router.Snapshot().Facets[0].Captures == 1);
            var captured = engine.Router.Snapshot();
            Assert.Equal(0, captured.PendingLines);
            // Capturing the line lowers Work by at least its 200-character length below PeakWork.
            Assert.True(captured.PeakWork - captured.Work >= 200);
        }

        [Fact]
        public void Reset_ClearsQueueChannelsCountersAndRotation()
        {
            var engine = new SimulationEngine();
            var batches = CollectFlushes(engine);
            for (int ch = 0; ch < 6; ch++) engine.Enqueue(new CodeLine("C", ch));
            StepUntil(engine, () => batches.Count > 0);
            // A 300-character line is added after the first flush so that Reset also has pending
            // work and slips to clear.
            engine.Enqueue(new CodeLine(new string('C', 300), 1));
            for (int i = 0; i < 200; i++) engine.Step(Dt);

            engine.Reset();

            var stats = engine.Router.Snapshot();
            Assert.Equal(0, stats.PendingLines);
            Assert.Equal(0, stats.FlushCount);
            Assert.Equal(0, stats.DeliveredLines);
            Assert.Equal(0, stats.Work);
            Assert.All(stats.Facets, f => Assert.Equal(0, f.Captures + f.Slips));
            Assert.All(engine.Router.Channels, c => Assert.Empty(c.Lines));
            Assert.Equal(0, engine.Router.RotationCount);
            Assert.Equal(0, engine.Router.Angle);
            Assert.Equal(0, engine.Physics.Omega);
        }

        [Fact]
        public void Physics_LoadAboveBaseTorque_FloorsTorqueWithoutReversing()
        {
            var physics = new SimulationEngine().Physics;
            // A zero-load step first gives a nonzero Omega and Angle to compare against.
            physics.Step(Dt, 0, 1.0);
            double omega = physics.Omega, angle = physics.Angle;

            physics.Step(Dt, 1000, 1.0);

            // Under a load of 1000, Omega drops to exactly 0.995 of its previous value and Angle
            // keeps growing, so the load does not reverse the rotation.
            Assert.Equal(omega * 0.995, physics.Omega, 12);
            Assert.True(physics.Angle > angle);
        }

        [Fact]
        public void PrimarySequence_FollowsQueueOrder_AndNegativeCountIsEmpty()
        {
            var engine = new SimulationEngine();
            engine.EnqueueRange(new[] { new CodeLine("ABC", 4), new CodeLine("D", 2), new CodeLine("EF", 5) });

            var seq = engine.Router.GetPrimarySequence(2);

            // The first two queued lines map to (channel, length) pairs: "ABC" on 4 gives (4, 3)
            // and "D" on 2 gives (2, 1); "EF" is past the count.
            Assert.Equal(new[] { (4, 3), (2, 1) }, seq.Select(p => (p.ChannelIndex, p.Length)));
            Assert.Empty(engine.Router.GetPrimarySequence(-1));
        }
    }
}
