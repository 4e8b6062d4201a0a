/*
 * Maps a row of the partitions table for Dapper.Contrib and exposes the JSON in its settings_data
 * column as typed settings. Settings parses that JSON on first use and caches the result. The
 * [Write(false)] wrapper properties read and write through that cache and are left out of database
 * writes. Changes therefore exist only in memory until PrepareSave serializes the cache back into
 * settings_data, which has to happen before the row is saved.
 */
using Dapper.Contrib.Extensions;
using System.Text.Json;

namespace GarroVia
{
    public class ExtraSettings
    {
        /// <summary>
        /// Defaults are empty strings, zero and false; a partition with no settings_data gets
        /// exactly these values.
        /// </summary>
        public string exchange_folder_name { get; set; } = string.Empty;
        public int arch_depth { get; set; }
        public bool visit_auto_gps { get; set; }
        public bool visit_bloc_wo_gps { get; set; }
        public bool check_coordinate { get; set; }
        public bool use_discount { get; set; }
        public string min_vers { get; set; } = string.Empty;
        public string app_currency { get; set; } = string.Empty;
    }

    [Table("partitions")]
    public class Partitions
    {
        /// <summary>
        /// Case-insensitive matching lets stored keys differ in case from the property names when
        /// reading; writing uses the names as declared.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        private ExtraSettings? _settings;

        [Key]
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public string prefix_url { get; set; } = string.Empty;
        public bool active { get; set; }
        public string last_update_string { get; set; } = string.Empty;
        public string? settings_data { get; set; }

        [Write(false)]
        public string exchange_folder_name { get => Settings.exchange_folder_name; set => Settings.exchange_folder_name = value; }
        [Write(false)]
        public int arch_depth { get => Settings.arch_depth; set => Settings.arch_depth = value; }
        [Write(false)]
        public bool visit_auto_gps { get => Settings.visit_auto_gps; set => Settings.visit_auto_gps = value; }
        [Write(false)]
        public bool visit_bloc_wo_gps { get => Settings.visit_bloc_wo_gps; set => Settings.visit_bloc_wo_gps = value; }
        [Write(false)]
        public bool check_coordinate { get => Settings.check_coordinate; set => Settings.check_coordinate = value; }
        [Write(false)]
        public string min_vers { get => Settings.min_vers; set => Settings.min_vers = value; }
        [Write(false)]
        public bool use_discount { get => Settings.use_discount; set => Settings.use_discount = value; }
        [Write(false)]
        public string app_currency { get => Settings.app_currency; set => Settings.app_currency = value; }

        [Write(false)]
        public ExtraSettings Settings
        {
            get
            {
                // Parsed only once per instance, so later changes to settings_data are not seen by
                // Settings.
                if (_settings == null)
                {
                    if (string.IsNullOrEmpty(settings_data))
                    {
                        _settings = new ExtraSettings();
                    }
                    else
                    {
                        // A stored JSON null deserializes to null and is replaced by defaults;
                        // malformed JSON throws from here, on the first access of any setting.
                        _settings = JsonSerializer.Deserialize<ExtraSettings>(settings_data, JsonOptions) ?? new ExtraSettings();
                    }
                }
                return _settings;
            }
        }

        public void PrepareSave()
        {
            // When the settings were never accessed, settings_data is left exactly as loaded.
            if (_settings != null)
            {
                settings_data = JsonSerializer.Serialize(_settings, JsonOptions);
            }
        }
    }
}
