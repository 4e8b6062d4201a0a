/*
 * Plain data types for the HTTP side of the program: an exception carrying an HTTP status code,
 * request metadata and agent context, small response shapes, and order and visit request bodies.
 * Apart from the exception's constructor they contain no logic. Their snake_case property names
 * match the field names the XML export writes, such as doc_number and client_id.
 */
using System;
using System.Collections.Generic;

namespace GarroVia
{
    internal class HttpApiException : Exception
    {
        /// <summary>
        /// Read-only outside the class; it is set once, in the constructor.
        /// </summary>
        public int StatusCode { get; private set; }

        public HttpApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    internal class HttpClientMeta
    {
        public string ProtocolVersion { get; set; }
        public string AppVersion { get; set; }
        public string OsVersion { get; set; }
        public string DeviceModel { get; set; }
        public string ClientIp { get; set; }
    }

    /// <summary>
    /// Groups the resolved partition, agent and protocol version for one request; ProtocolVersion
    /// is an int here, while HttpClientMeta keeps it as a string.
    /// </summary>
    internal class HttpAgentContext
    {
        public Partitions Partition { get; set; }
        public agent_d Agent { get; set; }
        public int ProtocolVersion { get; set; }
    }

    /// <summary>
    /// Pairs ok with an error text; ApiOkResponse carries ok alone.
    /// </summary>
    internal class ApiErrorResponse
    {
        public bool ok { get; set; }
        public string error { get; set; }
    }

    internal class ApiOkResponse
    {
        public bool ok { get; set; }
    }

    internal class RevisionResponse
    {
        public long revision { get; set; }
    }

    internal class SettingsResponse
    {
        /// <summary>
        /// The int and bool settings here are nullable, unlike their non-nullable counterparts in
        /// ExtraSettings, so each can be left unset.
        /// </summary>
        public int? arch_depth { get; set; }
        public bool? visit_auto_gps { get; set; }
        public bool? visit_bloc_wo_gps { get; set; }
        public bool? check_coordinate { get; set; }
        public bool? use_discount { get; set; }
        public string app_currency { get; set; }
    }

    internal class OrderRequest
    {
        public string doc_number { get; set; }
        /// <summary>
        /// Dates are strings here, and the client, price and payment ids are numbers, whereas the
        /// XML export writes those ids as text.
        /// </summary>
        public string doc_date { get; set; }
        public string doc_delivery { get; set; }
        public long client_id { get; set; }
        public long price_id { get; set; }
        public long payment_id { get; set; }
        public string comment { get; set; }
        public decimal doc_sum { get; set; }
        public string visit { get; set; }
        public bool main_warehouse { get; set; }
        public bool call_phone { get; set; }
        public bool return_status { get; set; }
        public List<OrderItemRequest> items { get; set; }
        public List<OrderReturnRequest> returns { get; set; }
    }

    internal class OrderItemRequest
    {
        public long product_id { get; set; }
        public decimal qty { get; set; }
        public decimal qty_display { get; set; }
        public decimal price { get; set; }
        public decimal row_sum { get; set; }
        public long unit_id { get; set; }
        public string unit_name { get; set; }
        public decimal coefficient { get; set; }
        public string base_unit_name { get; set; }
        /// <summary>
        /// discount is an int, while prices, quantities and sums are decimal.
        /// </summary>
        public int discount { get; set; }
        public bool is_markup { get; set; }
    }

    internal class OrderReturnRequest
    {
        public long product_id { get; set; }
        public decimal qty { get; set; }
        public decimal qty_display { get; set; }
        public decimal price { get; set; }
        public decimal row_sum { get; set; }
        public long unit_id { get; set; }
        public string unit_name { get; set; }
        public decimal coefficient { get; set; }
        public string base_unit_name { get; set; }
    }

    internal class VisitRequest
    {
        public string doc_number { get; set; }
        public string doc_date { get; set; }
        public long client_id { get; set; }
        public string comment { get; set; }
        public string gps_lat { get; set; }
        public string gps_lon { get; set; }
        /// <summary>
        /// gps_sat cannot be null here, unlike the nullable satellite count the export reads.
        /// </summary>
        public int gps_sat { get; set; }
        public string gps_time { get; set; }
        public List<VisitProductRequest> products { get; set; }
        public List<VisitPaymentRequest> payments { get; set; }
    }
}
