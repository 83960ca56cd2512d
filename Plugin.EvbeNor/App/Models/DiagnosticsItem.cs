/*
 * Mutable record of one diagnostics check: its name, outcome status and free text.
 */
using Plugin.EvbeNor.App.Enums;

namespace Plugin.EvbeNor.App.Models
{
    public class DiagnosticsItem
    {
        public string Name { get; set; }
        public DiagnosticsStatus Status { get; set; }
        public string Information { get; set; }
    }
}
