/*
 * Holds fixed contact details, legal identifiers, licence purchase links and support hours as
 * compile-time constants, so other code can show them without any setup.
 */
namespace SeldaNex
{
    public static class CompanyInfo
    {
        public const string Name = "RENBEDOR SRL";
        public const string Address = "Via Esempio 1, Città";
        public const string VatNumber = "00000000000";
        public const string Phone = "";
        public const string Mobile = "+39 000 0000000";
        public const string Email = "info@renbedor.example";
        public const string Pec = "renbedorsrl@pec.renbedor.example";
        public const string Website = "https://www.renbedor.example";

        public const string PurchaseMonthlyUrl = "https://www.renbedor.example/licenza/acquista.php?piano=mensile";
        public const string PurchaseYearlyUrl = "https://www.renbedor.example/licenza/acquista.php?piano=annuale";
        /// <summary>
        /// Unlike the two purchase links, this points to an external payment service's
        /// recurring-payments page rather than the company site.
        /// </summary>
        public const string PortalUrl = "https://www.paypal.com/myaccount/autopay/";

        public const string Support = "dal lunedì al venerdì, 09:30 – 18:00";
    }
}
