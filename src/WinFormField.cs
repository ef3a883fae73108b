/*
 * Describes one form control found in a window: its automation ID, label, value and control type.
 */
namespace UniversalIntegrator
{
    class WinFormField
    {
        public string AutomationId { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
    }
}
