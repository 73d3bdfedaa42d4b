/*
 * Holds one immutable hex line with its target channel, its cost, and the UTC time it was created,
 * which is later used to measure delivery latency.
 */
using System;

namespace HexSimApp.Simulation
{
    public class CodeLine
    {
        public string Content { get; } // hexadecimální řetězec
        public int Cost { get; } // počet hexa znaků
        public int ChannelIndex { get; } // 0..5

        public DateTime CreatedUtc { get; }

        public CodeLine(string content, int channelIndex)
        {
            Content = content;
            ChannelIndex = channelIndex;
            // Cost is simply the string length, and null content throws here because Length is
            // read.
            Cost = content.Length;
            CreatedUtc = DateTime.UtcNow;
        }
    }
}
