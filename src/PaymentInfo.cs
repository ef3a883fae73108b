/*
 * Holds the payment fields read from the screen, with the amount already parsed.
 */
namespace UniversalIntegrator
{
    class PaymentInfo
    {
        public string ChartNumber { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Cellphone { get; set; }
        public string Email { get; set; }
        public decimal Amount { get; set; }
    }
}
