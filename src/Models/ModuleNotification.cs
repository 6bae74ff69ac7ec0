/*
 * Plain data record of a notification: module, subject, body, priority, date, and pop-up and read
 * flags.
 */
using System;
namespace ralteNex.Models
{
    class ModuleNotification
    {
       
        public int id { get; set; }
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public DateTime date { get; set; }
        public bool isNotificationPopUp { get; set; }
        public bool isRead { get; set; }
    }
}
