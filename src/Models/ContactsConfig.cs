/*
 * Configuration row read each service tick for its delay, switch and maintenance settings and the
 * two last-read IDs.
 */
using System;

namespace ralteNex.Models
{
    class ContactsConfig
    {
        public int id { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateTreated { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int LastIDRead { get; set; }
        public int LastUserIDRead { get; set; }
    }
}
