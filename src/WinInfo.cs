/*
 * Holds details that identify a target window by text, handle, automation ID or class name.
 */
namespace UniversalIntegrator
{
    class WinInfo
    {
        public string WindowText { get; set; }
        public int WindowHandle { get; set; }
        public string AutomationId { get; set; }
        public string ClassName { get; set; }

        public bool HasValue()
        {
            // A zero handle counts as unset.
            return (!string.IsNullOrEmpty(WindowText) || WindowHandle != 0 || !string.IsNullOrEmpty(AutomationId) || !string.IsNullOrEmpty(ClassName));
        }
    }
}
