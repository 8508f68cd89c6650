/*
 * Plain data for one service instance: id, name, status, who treated it, priority and two
 * timestamps, with no logic.
 */
using System;

namespace pelreRex.Models
{
    /// <summary>
    /// One instance row of Ambassador_SrvDetails.
    /// </summary>
    public class WindowsServiceDescription
    {
        public int id { get; set; }
        public DateTime srv_dateCreated { get; set; }
        public DateTime srv_dateProcessed { get; set; }
        public string srv_name { get; set; }
        public string srv_status { get; set; }
        public int srv_TreatedBy { get; set; }
        public int priority { get; set; }
    }
}
