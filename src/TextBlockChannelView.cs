/*
 * Shows one channel's recent output in a white, wrapping WPF TextBlock, and the text changes only
 * when Update is called.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HexSimApp.Simulation;

namespace HexSimApp
{
    internal class TextBlockChannelView
    {
        private readonly int _index;
        public TextBlock Block { get; }
        public TextBlockChannelView(int index)
        {
            _index = index;
            Block = new TextBlock
            {
                Foreground = Brushes.White,
                Margin = new Thickness(0,2,0,2),
                TextWrapping = TextWrapping.Wrap
            };
        }
        /// <summary>
        /// Keeps the last five lines, e.g. with 8 lines it skips 3, while fewer than five shows
        /// all, joined by spaces under a header with the index.
        /// </summary>
        public void Update(Channel channel)
        {
            // Show last few hex lines (limited)
            var lines = channel.Lines.Skip(Math.Max(0, channel.Lines.Count-5)).ToArray();
            Block.Text = $"Kanal {_index}:\n" + string.Join(" ", lines.Select(l=> l.Content));
        }
    }
}
