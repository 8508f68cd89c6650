namespace pelreRex.Models
{
    /// <summary>
    /// A user's credit balance, one row of User_Balance.
    /// </summary>
    public class UserBalance
    {
        public decimal UserID { get; set; }
        public decimal CrBalance { get; set; }
    }
}
