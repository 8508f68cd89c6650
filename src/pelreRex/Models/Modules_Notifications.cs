namespace pelreRex.Models
{
    /// <summary>
    /// A back-office notification row of Modules_Notifications.
    /// </summary>
    public class Modules_Notifications
    {
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public string date { get; set; }
    }
}
