/*
 * Plain data record of a service entry: name, status, creation and processing dates, handler ID
 * and priority.
 */
using System;
namespace ralteNex.Models
{
    class WindowsServiceDescription
    {
            public int id { get; set; }
            public string srv_name { get; set; }
            public string srv_status { get; set; }
            public DateTime srv_dateCreated { get; set; }
            public DateTime srv_dateProcessed { get; set; }
            public int srv_TreatedBy { get; set; }
            public int priority { get; set; }
    }
}
