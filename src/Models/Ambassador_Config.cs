/*
 * Plain settings holder: ten auto-properties with no logic or checks, each at its type's default
 * until set.
 */
namespace Models
{
    /// <summary>
    /// The programme's settings, one row of Ambassador_Config.
    /// </summary>
    public class Ambassador_Config
    {
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public bool srv_autoSwitch { get; set; }
        public decimal AmountPerWeek { get; set; }
        public int NumberOfWeek { get; set; }
        public int CountPerWeek { get; set; }
        /// <summary>
        /// Datecreated is kept as a string, so nothing here parses or checks it as a date.
        /// </summary>
        public string Datecreated { get; set; }
        public int NewInteraction { get; set; }
        public int NotificationHour { get; set; }
        public bool SendNotifications { get; set; }
    }
}
