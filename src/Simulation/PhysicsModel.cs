using System;

namespace HexSimApp.Simulation
{
    public class PhysicsModel
    {
        public double Angle { get; private set; } // radiány
        public double Omega { get; private set; } // rad/s

        public double Inertia { get; set; } = 2.0;
        public double BaseTorque { get; set; } = 3.0; // klidový (nezávislý) moment píchnutí
        public double CostFactor { get; set; } = 0.01; // jak moc hexa-cost ovlivňuje rozjezd

        /// <summary>
        /// Advances one tick: torque falls with the head line's cost and floors at zero, so a heavy
        /// line stops acceleration but never reverses spin.
        /// </summary>
        public void Step(double dt, int loadCost, double speedMultiplier)
        {
            // Aktivní moment klesá s délkou aktuálně zpracovávaného řádku (více hexa = menší moment)
            double activeTorque = (BaseTorque - CostFactor * loadCost) * speedMultiplier;
            if (activeTorque < 0) activeTorque = 0;
            double alpha = activeTorque / Inertia; // rad/s²
            Omega += alpha * dt;
            // aerodynamický odpor / setrvačné tření (mírně)
            Omega *= 0.995;
            // C# % keeps the sign, so a negative angle can survive here; the router normalizes it
            // again.
            Angle = (Angle + Omega * dt) % (Math.PI * 2);
        }

        public void Reset()
        {
            Angle = 0; Omega = 0;
        }
    }
}
