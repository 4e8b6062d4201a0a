/*
 * Plain data holders for a visit. A product line carries quantity, display quantity, unit and
 * coefficient fields. A payment line carries a document number, a date kept as a string, and a
 * sum.
 */
using System.Text.Json.Serialization;

namespace GarroVia
{
    internal class VisitProductRequest
    {
        public long product_id { get; set; }
        public decimal qty { get; set; }
        public decimal qty_display { get; set; }
        public long unit_id { get; set; }
        public string unit_name { get; set; }
        public decimal coefficient { get; set; }
        public string base_unit_name { get; set; }
    }

    internal class VisitPaymentRequest
    {
        public string doc_number { get; set; }
        public string doc_date { get; set; }
        public decimal doc_sum { get; set; }
    }
}
