/*
 * Holds the values a post writes to the screen, read from a JSON string; a number is kept as its
 * text.
 */
using Newtonsoft.Json;

namespace UniversalIntegrator
{
    class PaymentPayload
    {
        public string Amount { get; set; }
        public string ChartNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string TransactionId { get; set; }

        public PaymentPayload(string json)
        {
            JsonConvert.PopulateObject(json, this);
        }
    }
}
