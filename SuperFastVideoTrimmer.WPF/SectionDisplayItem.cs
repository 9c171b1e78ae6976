/*
 * Holds one cut's list-row data: its TrimSection plus ready-made order, description and duration
 * text and a status brush, all starting filled in so bindings never meet null.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SuperFastVideoTrimmer.Core.Models;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace SuperFastVideoTrimmer.WPF
{
    public class SectionDisplayItem
    {
        /// <summary>
        /// Starts as a TrimSection built from three zeros until a real section is assigned.
        /// </summary>
        public TrimSection Section { get; set; } = new TrimSection(0, 0, 0);
        public string OrderText { get; set; } = string.Empty;
        public string DisplayText { get; set; } = string.Empty;
        public string DurationText { get; set; } = string.Empty;
        public Brush StatusColor { get; set; } = Brushes.Green;
    }
}
