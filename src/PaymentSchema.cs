/*
 * Names the target process and window title prefix, and holds one path per payment field. It is
 * read from a JSON string or from a dictionary as edge-js hands it over; names match without
 * regard to case, and a field left out stays null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UniversalIntegrator
{
    class PaymentSchema
    {
        public string ProcessName { get; set; }
        public string WindowTitlePrefix { get; set; }
        public PaymentSchemaPath ChartNumberPath { get; set; }
        public PaymentSchemaPath FirstNamePath { get; set; }
        public PaymentSchemaPath LastNamePath { get; set; }
        public PaymentSchemaPath CellphonePath { get; set; }
        public PaymentSchemaPath EmailPath { get; set; }
        public PaymentSchemaPath AmountPath { get; set; }
        public PaymentSchemaPath TransactionIdPath { get; set; }

        public PaymentSchema(string json)
        {
            JsonConvert.PopulateObject(json, this);
        }

        public PaymentSchema(IDictionary<string, object> input) : this(JsonConvert.SerializeObject(input)) { }
    }
}
