/*
 * Bundles one PhysicsModel with a router built on it, and forwards lines and time steps, passing
 * SpeedMultiplier on each Step.
 */
using System.Collections.Generic;

namespace HexSimApp.Simulation
{
    public class SimulationEngine
    {
        public PhysicsModel Physics { get; } = new PhysicsModel();
        public MechanicalHexRouter Router { get; }
        public double SpeedMultiplier { get; set; } = 5.0; // user-defined speed factor

        public SimulationEngine()
        {
            Router = new MechanicalHexRouter(Physics);
        }

        public void Enqueue(CodeLine line) => Router.Enqueue(line);
        public void EnqueueRange(IEnumerable<CodeLine> lines)
        {
            foreach (var l in lines) Enqueue(l);
        }

        public void Step(double dt)
        {
            Router.Step(dt, SpeedMultiplier);
        }

        public void Reset()
        {
            // Physics goes first, zeroing the angle so it agrees with the router's reset previous
            // angle of 0.
            Physics.Reset();
            Router.Reset();
        }
    }
}
