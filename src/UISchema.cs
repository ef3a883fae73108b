/*
 * Holds one path string per screen field, plus a window path and process name, locating values in
 * another application's window; none are validated here.
 */
namespace UniversalIntegrator
{
    class UISchema
    {
        public string FirstNamePath { get; set; }
        public string LastNamePath { get; set; }
        public string ChartNumberPath { get; set; }
        public string AmountPath { get; set; }
        public string CellphonePath { get; set; }
        public string EmailPath { get; set; }
        public string ProcessName { get; set; }
        public string TransactionIdPath { get; set; }
        public string WindowPath { get; set; }
    }
}
