/*
 * Maps the device's settings row to the devicesettings table for sqlite-net: feature flags, last
 * company, last sync time, session and server address.
 */
using System;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// The single settings row (key 1) of the device, kept in zen_base.
    /// </summary>
    [Table("devicesettings")]
    public class DeviceSettings
    {
        [PrimaryKey]
        public int devicesettinsid { get; set; }
        /// <summary>
        /// The flags are ints; AdminPage treats only 1 as on and writes back 1 or 0.
        /// </summary>
        public int enablebarcodeapplication { get; set; }
        public int enableonetoonescanning { get; set; }
        public int enablepartialorders { get; set; }
        public int enabledarkmode { get; set; }
        public int lastcompanyid { get; set; }
        public DateTime lastsync { get; set; }
        public int LastUserSessionId { get; set; }
        public string siteskin { get; set; }
        public string webserviceurl { get; set; }
    }
}
