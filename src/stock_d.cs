/*
 * Maps a row of the stock table through Dapper.Contrib, with id as key. It gives the same equal
 * and clon pair as the other reference records, comparing only quantity, ext_id and the deleted
 * flag.
 */
using System;
using Dapper.Contrib.Extensions;

namespace GarroVia
{
    [Table("stock")]
    public class stock_d
    {
        [Key]
        public Int64 id { get; set; }
        public Decimal? stock_qty { get; set; }
        public Int64? part { get; set; }
        public string? ext_id { get; set; }
        public string? tag_data { get; set; }
        public long revision { get; set; }
        public bool deleted { get; set; }
        public bool equal(stock_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            // stock_qty uses lifted decimal equality: 3.0 matches 3.00, and null matches only
            // null. id, part, tag_data and revision are never compared.
            if ((stock_qty != OtherVal.stock_qty)
                    || (deleted != OtherVal.deleted)
                    || (ext_id != OtherVal.ext_id)
                    
                 || (deleted != OtherVal.deleted))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all seven properties, id and revision included, so the copy refers to the same
        /// row.
        /// </summary>
        public stock_d clon()
        {
            stock_d cd = new stock_d
            {
                id = id, 
                stock_qty = stock_qty, 
                ext_id = ext_id, 
                part = part, 
                tag_data = tag_data,
                revision = revision, 
                deleted = deleted
            };
            return cd;
        }
    }
}
