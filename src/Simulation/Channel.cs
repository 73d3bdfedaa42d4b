/*
 * Collects the lines delivered to one channel, in the order they were flushed.
 */
using System.Collections.Generic;

namespace HexSimApp.Simulation
{
    public class Channel
    {
        public List<CodeLine> Lines { get; } = new List<CodeLine>();
    }
}
