namespace Models
{
    /// <summary>
    /// A rewarded member and the amount earned.
    /// </summary>
    public class Users
    {
        public decimal UserID { get; set; }
        public decimal Amount { get; set; }
        public string MobileNo { get; set; }
        public string Name { get; set; }
        public string Account { get; set; }
    }
}
