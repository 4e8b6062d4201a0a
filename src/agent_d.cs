/*
 * Maps a row of the agent table through Dapper.Contrib, with id as the key, and gives field
 * comparison and copying for an agent record.
 */
using System;
using Dapper.Contrib.Extensions;

namespace GarroVia
{
    [Table("agent")]
    public class agent_d
    {
        [Key]
        public Int64 id { get; set; }
        public string? user_login { get; set; }
        public string? user_pass { get; set; }
        public string? ext_id { get; set; }
        public Int64 part { get; set; }
        public string? tag_data { get; set; }
        /// <summary>
        /// Compares only user_login, user_pass and ext_id using ordinal string equality, so two
        /// nulls match. id, part and tag_data are ignored, and a null argument gives false.
        /// </summary>
        public bool equal(agent_d OtherVal)
        {
            if (OtherVal == null)
                return false;
            if ((user_login != OtherVal.user_login)
                 || (user_pass != OtherVal.user_pass)
                 || (ext_id != OtherVal.ext_id))
                return false;
            return true;
        }
        /// <summary>
        /// Copies all six properties into a new instance. Strings are immutable, so later changes
        /// to either object do not reach the other.
        /// </summary>
        public agent_d clon()
        {
            agent_d cd = new agent_d
            {
                id = id,
                user_login = user_login,
                user_pass = user_pass,
                ext_id = ext_id,
                part = part,
                tag_data = tag_data
            };
            return cd;
        }
    }
}
