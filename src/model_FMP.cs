/*
 * Declares the record types for clients, products, prices, debts, routes and order and visit
 * documents, most of them bound to a database table by Dapper.Contrib's Table attribute. The
 * reference-data classes ending in _d share one pattern: an id, part, ext_id, tag_data, a revision
 * counter and a deleted flag, plus equal to compare business fields and clon to copy every
 * property. Every equal here ignores id, part, tag_data and revision, so records from different
 * rows or revisions can still count as equal. Classes ending in _upl hold a subset of the same
 * data, with references as Int64 where the _d classes use strings. Document classes such as
 * doc_order_d and their item rows have no equal or clon.
 */
using Dapper.Contrib.Extensions;
using System;

namespace GarroVia
{
    [Table("client_category")]
    public class client_category_d
    {
        /// <summary>
        /// With [Key], Dapper.Contrib's Insert leaves id out of the column list and returns the
        /// value the database generates.
        /// </summary>
        [Key]
        public Int64 id { get; set; }
        public string? name { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        /// <summary>
        /// revision is copied by clon but never compared by equal, so a different revision alone
        /// does not make two records unequal.
        /// </summary>
        public long revision { get; set; }
        public bool deleted { get; set; }
        /// <summary>
        /// Checks only name, ext_id and deleted. Because deleted is included, a row flagged deleted
        /// never equals its live counterpart, and flipping the flag is seen as a change.
        /// </summary>
        public bool equal(client_category_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((name != OtherVal.name)
                    || (ext_id != OtherVal.ext_id)
                
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all seven properties, id and revision included, so the copy still refers to the
        /// same row when written back through the key.
        /// </summary>
        public client_category_d clon()
        {
            client_category_d cd = new client_category_d
            {
                id = id, 
                name = name, 
                ext_id = ext_id, 
                part = part, 
                tag_data = tag_data,
                revision = revision, 
                deleted = deleted
            };
            return cd;
        }
    }


    /// <summary>
    /// References to category, price and payment are strings here, while client_upl holds them as
    /// nullable Int64. GPS coordinates are strings too, so equal compares their text: "1.50" and
    /// "1.5" count as different.
    /// </summary>
    [Table("client")]
    public class client_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? name { get; set; }
        public string? address { get; set; }
        public string? category_id { get; set; }
        public string? price_id { get; set; }
        public string? payment_id { get; set; }
        public string? comment { get; set; }
        public string? contact { get; set; }
        public string? phone { get; set; }
        public string? gps_lat { get; set; }
        public string? gps_lon { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public Int64? part { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        /// <summary>
        /// Compares twelve fields in turn and returns false at the first difference or for a null
        /// argument. Strings use ordinal equality, where null equals only null and an empty string
        /// differs from null.
        /// </summary>
        public bool equal(client_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((name != OtherVal.name)
                 || (address != OtherVal.address)
                 || (category_id != OtherVal.category_id)
                 || (price_id != OtherVal.price_id)
                 || (payment_id != OtherVal.payment_id)
                 || (comment != OtherVal.comment)
                 || (contact != OtherVal.contact)
                 || (phone != OtherVal.phone)
                 || (gps_lat != OtherVal.gps_lat)
                 || (gps_lon != OtherVal.gps_lon)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all sixteen properties into a new instance, keeping id, part, tag_data and
        /// revision that equal does not look at.
        /// </summary>
        public client_d clon()
        {
            client_d ad = new client_d
            {
                id = id,
                name = name,
                address = address,
                category_id = category_id,
                price_id = price_id,
                payment_id = payment_id,
                comment = comment,
                contact = contact,
                phone = phone,
                gps_lat = gps_lat,
                gps_lon = gps_lon,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return ad;
        }
    }

    /// <summary>
    /// Has no Table attribute, so Dapper.Contrib does not bind it to a table. It holds the client
    /// fields without part, tag_data and revision, with category, price and payment as nullable
    /// Int64 values.
    /// </summary>
    public class client_upl
    {
        public Int64 id { get; set; }
        public string? name { get; set; }
        public string? address { get; set; }
        public Int64? category_id { get; set; }
        public Int64? price_id { get; set; }
        public Int64? payment_id { get; set; }
        public string? comment { get; set; }
        public string? contact { get; set; }
        public string? phone { get; set; }
        public string? gps_lat { get; set; }
        public string? gps_lon { get; set; }
        public string? ext_id { get; set; }
        public bool deleted { get; set; }
    }


    /// <summary>
    /// The three amounts are nullable decimals. Decimal equality ignores scale, so in equal 10.0
    /// matches 10.00, while null matches only null and never 0.
    /// </summary>
    [Table("debt")]
    public class debt_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? client_id { get; set; }
        public string? doc_number { get; set; }
        public DateTime? doc_date { get; set; }
        public string? doc_name { get; set; }
        public Decimal? doc_sum { get; set; }
        public Decimal? debt_sum { get; set; }
        public Decimal? paid_sum { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(debt_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            // doc_date is a nullable DateTime. Lifted equality compares ticks only, so equal
            // instants with different Kind match and a null date differs from any value.
            if ((client_id != OtherVal.client_id)
                 || (doc_number != OtherVal.doc_number)
                 || (doc_date != OtherVal.doc_date)
                 || (doc_name != OtherVal.doc_name)
                 || (doc_sum != OtherVal.doc_sum)
                 || (debt_sum != OtherVal.debt_sum)
                 || (paid_sum != OtherVal.paid_sum)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all thirteen properties, including the key and the revision counter.
        /// </summary>
        public debt_d clon()
        {
            debt_d dd = new debt_d
            {
                id = id,
                client_id = client_id,
                doc_number = doc_number,
                doc_date = doc_date,
                doc_name = doc_name,
                doc_sum = doc_sum,
                debt_sum = debt_sum,
                paid_sum = paid_sum,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return dd;
        }
    }

    /// <summary>
    /// client_id is a non-nullable Int64 here, unlike the nullable references of the other _upl
    /// types, so an unassigned client reads as 0 rather than null.
    /// </summary>
    public class debt_upl
    {
        public Int64 id { get; set; }
        public Int64 client_id { get; set; }
        public string? doc_number { get; set; }
        public DateTime? doc_date { get; set; }
        public string? doc_name { get; set; }
        public Decimal? doc_sum { get; set; }
        public Decimal? debt_sum { get; set; }
        public Decimal? paid_sum { get; set; }
        public bool deleted { get; set; }
    }

    /// <summary>
    /// Same shape as client_category_d: equal checks name, ext_id and deleted only, and clon copies
    /// all seven properties.
    /// </summary>
    [Table("payment_type")]
    public class payment_type_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? name { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(payment_type_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((name != OtherVal.name)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        public payment_type_d clon()
        {
            payment_type_d pd = new payment_type_d
            {
                id = id,
                name = name,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return pd;
        }
    }

    /// <summary>
    /// Same shape as payment_type_d, with the same three compared fields and the same full copy in
    /// clon.
    /// </summary>
    [Table("price_type")]
    public class price_type_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? name { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(price_type_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((name != OtherVal.name)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        public price_type_d clon()
        {
            price_type_d pd = new price_type_d
            {
                id = id,
                name = name,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return pd;
        }
    }

    /// <summary>
    /// sort is a nullable Int64 compared with lifted equality, so a null sort and a sort of 0 count
    /// as different in equal.
    /// </summary>
    [Table("product")]
    public class product_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? name { get; set; }
        public string? base_unit_id { get; set; }
        public string? category_id { get; set; }
        public string? main_unit_id { get; set; }
        public Int64? sort { get; set; }
        public string? sku { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(product_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            // Compares name, the base unit, category and main unit references, sort, sku, ext_id
            // and deleted. It stops at the first mismatch.
            if ((name != OtherVal.name)
            || (base_unit_id != OtherVal.base_unit_id)
                 || (category_id != OtherVal.category_id)
                 || (main_unit_id != OtherVal.main_unit_id)
                 || (sort != OtherVal.sort)
                 || (sku != OtherVal.sku)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all twelve properties into a new instance, id and revision included.
        /// </summary>
        public product_d clon()
        {
            product_d pd = new product_d
            {
                id = id,
                name = name,
                base_unit_id = base_unit_id,
                category_id = category_id,
                main_unit_id = main_unit_id,
                sort = sort,
                sku = sku,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return pd;
        }
    }

    /// <summary>
    /// Holds no ext_id, part or revision. The unit and category references are nullable Int64
    /// values rather than the strings used by product_d.
    /// </summary>
    public class product_upl
    {
        public Int64 id { get; set; }
        public string? name { get; set; }
        public Int64? base_unit_id { get; set; }
        public Int64? main_unit_id { get; set; }
        public Int64? category_id { get; set; }
        public Int64? sort { get; set; }
        public string? sku { get; set; }
        public bool deleted { get; set; }
    }

    /// <summary>
    /// parent_id points from one category to another by a string reference. equal includes
    /// parent_id, so moving a category under another parent counts as a change.
    /// </summary>
    [Table("product_category")]
    public class product_category_d
    {
        public Int64 id { get; set; }
        public string? name { get; set; }
        public string? parent_id { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(product_category_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((name != OtherVal.name)
                 || (parent_id != OtherVal.parent_id)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all eight properties, including parent_id and revision.
        /// </summary>
        public product_category_d clon()
        {
            product_category_d pd = new product_category_d
            {
                id = id,
                name = name,
                parent_id = parent_id,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return pd;
        }
    }

    /// <summary>
    /// Holds the category name, the deleted flag and the parent reference as a nullable Int64.
    /// </summary>
    public class product_category_upl
    {
        public Int64 id { get; set; }
        public string? name { get; set; }
        public Int64? parent_id { get; set; }
        public bool deleted { get; set; }
    }

    /// <summary>
    /// Joins a price type and a product, each by string reference, to a decimal price. equal
    /// compares both references and the amount, so a change of scale alone, such as 5.0 to 5.00, is
    /// not a change.
    /// </summary>
    [Table("product_price")]
    public class product_price_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? price_id { get; set; }
        public string? product_id { get; set; }
        public Decimal? price { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(product_price_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((price_id != OtherVal.price_id)
                 || (product_id != OtherVal.product_id)
                 || (price != OtherVal.price)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        public product_price_d clon()
        {
            product_price_d pd = new product_price_d
            {
                id = id,
                price_id = price_id,
                product_id = product_id,
                price = price,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return pd;
        }
    }

    /// <summary>
    /// Holds the price row with both references as nullable Int64 and no ext_id, part or revision.
    /// </summary>
    public class product_price_upl
    {
        public Int64 id { get; set; }
        public Int64? price_id { get; set; }
        public Int64? product_id { get; set; }
        public Decimal? price { get; set; }
        public bool deleted { get; set; }
    }


    /// <summary>
    /// coefficient is a nullable decimal compared with decimal equality in equal. Together with
    /// name and both references, a change to any of them makes equal return false.
    /// </summary>
    [Table("product_unit")]
    public class product_unit_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? name { get; set; }
        public string? unit_id { get; set; }
        public string? product_id { get; set; }
        public Decimal? coefficient { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(product_unit_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((name != OtherVal.name)
                 || (unit_id != OtherVal.unit_id)
                 || (product_id != OtherVal.product_id)
                 || (coefficient != OtherVal.coefficient)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all ten properties into a new instance.
        /// </summary>
        public product_unit_d clon()
        {
            product_unit_d pd = new product_unit_d
            {
                id = id,
                name = name,
                unit_id = unit_id,
                product_id = product_id,
                coefficient = coefficient,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return pd;
        }
    }

    /// <summary>
    /// Holds the unit row with unit and product references as nullable Int64 and no ext_id.
    /// </summary>
    public class product_unit_upl
    {
        public Int64 id { get; set; }
        public string? name { get; set; }
        public Int64? unit_id { get; set; }
        public Decimal? coefficient { get; set; }
        public Int64? product_id { get; set; }
        public bool deleted { get; set; }
    }


    /// <summary>
    /// visit_date and sort are both compared in equal. sort is an int? here, while product_d uses
    /// Int64?.
    /// </summary>
    [Table("route")]
    public class route_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? client_id { get; set; }
        public string? agent_id { get; set; }
        public DateTime? visit_date { get; set; }
        public int? sort { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(route_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            // Compares client and agent references, the visit date by ticks, sort, ext_id and
            // deleted. A null argument gives false.
            if ((client_id != OtherVal.client_id)
                 || (agent_id != OtherVal.agent_id)
                 || (visit_date != OtherVal.visit_date)
                 || (sort != OtherVal.sort)
                 || (ext_id != OtherVal.ext_id)
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all ten properties, id and revision included.
        /// </summary>
        public route_d clon()
        {
            route_d pd = new route_d
            {
                id = id,
                client_id = client_id,
                agent_id = agent_id,
                visit_date = visit_date,
                sort = sort,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return pd;
        }
    }

    /// <summary>
    /// Has no agent_id, unlike route_d, and client_id is a non-nullable Int64 that defaults to 0
    /// when not assigned.
    /// </summary>
    public class route_upl
    {
        public Int64 id { get; set; }
        public Int64 client_id { get; set; }
        public DateTime? visit_date { get; set; }
        public int? sort { get; set; }
        public bool deleted { get; set; }
    }


    /// <summary>
    /// Header of a visit document. It has no revision, deleted flag, equal or clon, and its export
    /// flag and dates are nullable, so null is a third state apart from false.
    /// </summary>
    [Table("doc_visit")]
    public class doc_visit_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? doc_number { get; set; }
        public DateTime? doc_date { get; set; }
        public string? client_id { get; set; }
        public string? comment { get; set; }
        public string? gps_lat { get; set; }
        public string? gps_lon { get; set; }
        public int? gps_sat { get; set; }
        public DateTime? gps_time { get; set; }
        public string? agent_id { get; set; }
        public DateTime? doc_import_date { get; set; }
        public bool? doc_export { get; set; }
        public DateTime? doc_export_date { get; set; }
        public Int64? part { get; set; }
    }

    /// <summary>
    /// doc_id is numeric, matching the Int64 id of the document headers, while product and unit
    /// references are strings. The row keeps the unit name, base unit name and coefficient next to
    /// the quantities.
    /// </summary>
    [Table("doc_visit_prod")]
    public class doc_visit_prod_d
    {
        [Key]
        public Int64 id { get; set; }
        public Int64? doc_id { get; set; }
        public string? product_id { get; set; }
        public Decimal? qty { get; set; }
        public Decimal? qty_display { get; set; }
        public Int64? part { get; set; }
        public string? unit_id { get; set; }
        public string? unit_name { get; set; }
        public Decimal? coefficient { get; set; }
        public string? base_unit_name { get; set; }
    }

    /// <summary>
    /// Each row carries its own document number, date and amount along with the numeric doc_id.
    /// </summary>
    [Table("doc_visit_payments")]
    public class doc_visit_payments_d
    {
        [Key]
        public Int64 id { get; set; }
        public Int64? doc_id { get; set; }
        public string? doc_number { get; set; }
        public DateTime? doc_date { get; set; }
        public Decimal? doc_sum { get; set; }
        public Int64? part { get; set; }
    }

    /// <summary>
    /// Order header with nullable bool flags, where null is distinct from false. visit is held as a
    /// string and doc_sum as a nullable decimal.
    /// </summary>
    [Table("doc_order")]
    public class doc_order_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? doc_number { get; set; }
        public DateTime? doc_date { get; set; }
        public DateTime? doc_delivery { get; set; }
        public string? client_id { get; set; }
        public string? price_id { get; set; }
        public string? payment_id { get; set; }
        public string? comment { get; set; }
        public string? agent_id { get; set; }
        public DateTime? doc_import_date { get; set; }
        public bool? doc_export { get; set; }
        public DateTime? doc_export_date { get; set; }
        public Decimal? doc_sum { get; set; }
        public string? visit { get; set; }
        public Int64? part { get; set; }        
        public bool? main_warehouse { get; set; }
        public bool? call_phone { get; set; }
        public bool? return_status { get; set; }
    }

    /// <summary>
    /// Order line with quantity, price and row_sum as nullable decimals, a nullable int discount
    /// and a nullable is_markup flag.
    /// </summary>
    [Table("doc_order_items")]
    public class doc_order_items_d
    {
        [Key]
        public Int64 id { get; set; }
        public Int64? doc_id { get; set; }
        public string? product_id { get; set; }
        public Decimal? qty { get; set; }
        public Decimal? qty_display { get; set; }
        public Decimal? price { get; set; }
        public Decimal? row_sum { get; set; }
        public Int64? part { get; set; }
        public string? unit_id { get; set; }
        public string? unit_name { get; set; }
        public Decimal? coefficient { get; set; }
        public string? base_unit_name { get; set; }
        public int? discount { get; set; }
        public bool? is_markup { get; set; }
    }

    /// <summary>
    /// Has the same columns as doc_order_items_d except discount and is_markup, mapped to its own
    /// table. The class name has no _d suffix, so code refers to it by that exact name.
    /// </summary>
    [Table("doc_order_return")]
    public class doc_order_return
    {
        [Key]
        public Int64 id { get; set; }
        public Int64? doc_id { get; set; }
        public string? product_id { get; set; }
        public Decimal? qty { get; set; }
        public Decimal? qty_display { get; set; }
        public Decimal? price { get; set; }
        public Decimal? row_sum { get; set; }
        public Int64? part { get; set; }
        public string? unit_id { get; set; }
        public string? unit_name { get; set; }
        public Decimal? coefficient { get; set; }
        public string? base_unit_name { get; set; }
    }

    /// <summary>
    /// Has no Table attribute and holds only an id and ext_id pair, a shape that fits queries
    /// selecting just those two columns.
    /// </summary>
    public class select_ext_id
    {
        public Int64 id { get; set; }
        public string? ext_id { get; set; }
    }

    /// <summary>
    /// Stores a hash string for each file_name. part is a non-nullable Int64 here, unlike the
    /// nullable part of most other records.
    /// </summary>
    [Table("imp_file_hash")]
    public class imp_file_hash
    {
        [Key]
        public Int64 id { get; set; }
        public string? file_name { get; set; }
        public string? hash { get; set; }
        public Int64 part { get; set; }
    }

    /// <summary>
    /// Links a client and an agent by string references, with the same part, ext_id, tag_data,
    /// revision and deleted fields as the other reference records.
    /// </summary>
    [Table("client_agent")]
    public class client_agent_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? client_id { get; set; }
        public string? agent_id { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }

        public long revision { get; set; }

        public bool deleted { get; set; }

        /// <summary>
        /// Compares client_id, agent_id, ext_id and deleted. Two links between the same client and
        /// agent that differ only in id or revision count as equal.
        /// </summary>
        public bool equal(client_agent_d OtherVal)
        {
            if (OtherVal == null)
                return false;

            if (client_id != OtherVal.client_id
                || agent_id != OtherVal.agent_id
                || ext_id != OtherVal.ext_id
                || deleted != OtherVal.deleted)
                return false;

            return true;
        }

        /// <summary>
        /// Copies all eight properties into a new instance, including id, revision and tag_data.
        /// </summary>
        public client_agent_d clon()
        {
            client_agent_d cad = new client_agent_d
            {
                id = id,
                client_id = client_id,
                agent_id = agent_id,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data,
                revision = revision,
                deleted = deleted
            };
            return cad;
        }
    }
}
