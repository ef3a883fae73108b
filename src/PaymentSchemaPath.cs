/*
 * Locates one screen field: the window by title prefix or substring, and the control by an
 * automation-ID path, or the window's own title when Location is windowtitle.
 */
namespace UniversalIntegrator
{
    class PaymentSchemaPath
    {
        public string StartsWith { get; set; }
        public string Contains { get; set; }
        public string Location { get; set; }
        public string Path { get; set; }
    }
}
