/*
 * Plain data with no logic: a wallet's owner, number and type, plus five decimal limits that
 * nothing in this class enforces.
 */
namespace pelreRex.Models
{
    /// <summary>
    /// A user's wallet and its limits.
    /// </summary>
    public class Wallet
    {
        public int UserID { get; set; }
        public string Number { get; set; }
        public string Type { get; set; }
        public decimal MaxBalanceAmount { get; set; }
        public decimal MaxMonthlyAmountReceived { get; set; }
        public decimal MaxDailyAmountReceived { get; set; }
        public decimal MaxWeeklyAmountReceived { get; set; }
        public decimal MaxCashoutAmount { get; set; }
    }
}
